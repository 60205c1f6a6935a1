using System.Text.RegularExpressions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Profiles
{
    /// <summary>
    /// Checks a profile display name and collapses repeated whitespace; blank or null names are
    /// accepted as valid.
    /// </summary>
    public static class DisplayNameValidation
    {
        public static bool Validate(string name, out string parsedName, out ErrorMessage errorMessage)
        {
            parsedName = name;

            var trim = name?.Trim();

            // A null, empty or whitespace-only name passes with no error, and parsedName keeps the
            // untrimmed input.
            if (string.IsNullOrEmpty(trim))
            {
                errorMessage = null;
                return true;
            }
            
            // Only word characters, whitespace, hyphen, underscore, dot, apostrophe and space are
            // allowed.
            if (!Regex.IsMatch(trim, "^[\\w\\s-_.' ]*$"))
            {
                errorMessage = new ErrorMessage(DisplayMessages.DisplayNameNoSpecialChar);
                return false;
            };

            // remove double white spaces
            parsedName = Regex.Replace(trim, "\\s\\s+", " ");
            errorMessage = null;
            return true;
        }
    }
}
