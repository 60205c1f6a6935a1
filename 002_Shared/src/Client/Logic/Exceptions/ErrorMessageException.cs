using System;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Exceptions
{
    /// <summary>
    /// ErrorMessage is always set. ExtraErrorMessage stays null unless the two-string constructor
    /// is used.
    /// </summary>
    public class ErrorMessageException : Exception
    {
        public readonly ErrorMessage ErrorMessage;
        public readonly ErrorMessage ExtraErrorMessage;

        public ErrorMessageException(string message) : base(message)
        {
            ErrorMessage = new ErrorMessage(message);
        }

        public ErrorMessageException(string message, string extraMessage) : this(message)
        {
            ExtraErrorMessage = new ErrorMessage(extraMessage);
        }
    }
}
