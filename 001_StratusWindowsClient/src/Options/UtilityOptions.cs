using CommandLine;
using WindowsShared.CommandLine;

namespace Stratus.WindowsClient.Options
{
    /// <summary>
    /// Hidden from help output. Each string option stays null unless passed.
    /// </summary>
    [Verb("utility", HelpText = "Use for extra utility options", Hidden = true)]
    public class UtilityOptions : WindowsOptions
    {
        [Option('w', "waitforwindows", Required = false, Default = false,
            HelpText = "Wait for Windows Tray to load and then return")]
        public bool WaitForWindows { get; set; }

        [Option('o', "openprocess", Required = false, Default = null,
            HelpText = "Open process")]
        public string OpenProcess { get; set; }

        [Option('r', "rdp", Required = false, Default = null,
            HelpText = "Rdp Process for Windows")]
        public string Rdp { get; set; }

        [Option('s', "ssh", Required = false, Default = null,
            HelpText = "Ssh Process for Windows")]
        public string Ssh { get; set; }

        [Option('m', "smb", Required = false, Default = null,
            HelpText = "Smb Process for Windows")]
        public string Smb { get; set; }
        
        /// <summary>
        /// Same '-c/--stdout' switch as SharedServiceOptions, declared here because this verb does
        /// not derive from it.
        /// </summary>
        [Option('c', "stdout", Required = false, Default = false,
            HelpText = "Client logs to stdout")]
        public bool LogToConsole { get; set; }
    }
}
