using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using System.Text.RegularExpressions;

namespace Shared.Client.Logic.Profile
{
    public static class DisplayNameValidation
    {
        /// <summary>
        /// Null, empty or whitespace-only names count as valid with no error, and parsedName keeps
        /// the input unchanged.
        /// </summary>
        public static bool Validate(string name, out string parsedName, out ErrorMessage errorMessage)
        {
            parsedName = name;
            var trimmedString = name?.Trim();

            if (string.IsNullOrEmpty(trimmedString))
            {
                errorMessage = null;
                return true;
            }

            // Allows word characters, whitespace, hyphen, underscore, dot, apostrophe and space.
            // Any other character rejects the name.
            var regex = new Regex(@"^[\w\s-_.' ]*$");
            var isValid = regex.IsMatch(trimmedString);

            if (!isValid)
            {
                errorMessage = new ErrorMessage(DisplayMessages.DisplayNameNoSpecialChar);
                return false;
            }

            // Collapses runs of whitespace to one space after trimming. For example, "a   b"
            // becomes "a b".
            parsedName = Regex.Replace(trimmedString, @"\s\s+", " ");
            errorMessage = null;
            return true;
        }
    }
}
