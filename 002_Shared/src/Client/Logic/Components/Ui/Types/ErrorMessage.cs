using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Logic.Components.Ui.Types
{
    /// <summary>
    /// Holds one message; empty text counts as no error.
    /// </summary>
    public class ErrorMessage
    {
        public ErrorMessage(string message = "")
        {
            Message = message;
        }

        public string Message { get; }

        /// <summary>
        /// Both a null object and a null or empty message count as no error.
        /// </summary>
        public static bool HasError(ErrorMessage errorMessage)
        {
            return !string.IsNullOrEmpty(errorMessage?.Message);
        }

        public static List<ErrorMessage> CreateErrorMessagesList(params ErrorMessage[] errorMessages)
        {
            return CreateErrorMessagesList(errorMessages.ToList());
        }

        /// <summary>
        /// Drops entries without text; a null list gives null, not an empty list.
        /// </summary>
        public static List<ErrorMessage> CreateErrorMessagesList(List<ErrorMessage> errors)
        {
            return errors?.Where(HasError).ToList();
        }

        public override string ToString()
        {
            // Turns a null message into an empty string.
            return !string.IsNullOrEmpty(Message) ? Message : "";
        }
    }
}
