using System.Collections.Generic;
using CommandLine;
using CommandLine.Text;
using WindowsShared.CommandLine;

namespace Stratus.WindowsClient.Options
{

    /// <summary>
    /// Common base for the mode verbs. It adds nothing to WindowsOptions.
    /// </summary>
    public class SharedOptions : WindowsOptions
    {
    }
    
    public class SharedServiceOptions : SharedOptions
    {

        /// <summary>
        /// Examples are always built from ClientOptions, whichever subclass is being described.
        /// </summary>
        [Usage]
        public static IEnumerable<Example> Examples
        {
            get { return CreateExamples<ClientOptions>(); }
        }

        [Option('f', "nofilelogging", Required = false, Default = false,
          HelpText = "Client doesn't log to file")]
        public bool NoLogToFile { get; set; }

        [Option('c', "stdout", Required = false, Default = false,
            HelpText = "Client logs to stdout")]
        public bool LogToConsole { get; set; }

        /// <summary>
        /// Null unless passed on the command line.
        /// </summary>
        [Option('u', "pipeargs", Required = false, Default = null,
            HelpText = "Define pipe name for UI and service communication")]
        public string UiPipeArgs { get; set; }

        [Option('w', "websocket", Required = false, Default = false,
            HelpText = "Use websocket for UI to connect")]
        public bool Websocket { get; set; }
    }
}
