using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Stratus.WindowsClient.Utility
{
    public static class ProcessArguments
    {
        /// <summary>
        /// Moves ArgumentList into Arguments, which Mono's Process.Start ignores otherwise. Each
        /// argument is quoted for the parser that splits it again: the C runtime's rules on Windows,
        /// shell rules on Mono elsewhere.
        /// </summary>
        public static void PasteArgumentList(this ProcessStartInfo startInfo)
        {
            startInfo.Arguments = string.Join(" ", startInfo.ArgumentList.Select(Quote));
            startInfo.ArgumentList.Clear();
        }

        private static string Quote(string argument)
        {
            if (Path.DirectorySeparatorChar != '\\')
            {
                return "'" + argument.Replace("'", "'\\''") + "'";
            }

            if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '"' }) == -1)
            {
                return argument;
            }

            // Backslashes count only before a quote: those are doubled, and the quote escaped.
            var escaped = Regex.Replace(argument, "(\\\\*)\"", "$1$1\\\"");
            return "\"" + Regex.Replace(escaped, "(\\\\+)$", "$1$1") + "\"";
        }
    }
}
