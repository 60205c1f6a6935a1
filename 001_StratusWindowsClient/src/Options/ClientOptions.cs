using System.Collections.Generic;
using WindowsShared.CommandLine;
using CommandLine;
using CommandLine.Text;

namespace Stratus.WindowsClient.Options
{
    [Verb("client", HelpText = "Run as standard client")]
    public class ClientOptions : SharedServiceOptions
    {
    }
    
    [Verb("headless", HelpText = "Run client as headless service (only use for Windows services)")]
    public class HeadlessOptions : SharedOptions
    {
        /// <summary>
        /// Help examples built from this type's own options.
        /// </summary>
        [Usage]
        public static IEnumerable<Example> Examples
        {
            get { return CreateExamples<HeadlessOptions>(); }
        }
    }

    [Verb("plap", HelpText = "Run client as Windows SSO service (only use for Windows services)")]
    public class PlapOptions : SharedOptions
    {
        [Usage]
        public static IEnumerable<Example> Examples
        {
            get { return CreateExamples<PlapOptions>(); }
        }
    }
    
    /// <summary>
    /// Hidden verb that accepts '--plap' and parses into the plap options, without appearing in
    /// help output.
    /// </summary>
    [Verb("--plap", Hidden = true, HelpText = "Run client as Windows SSO service (only use for Windows services)")]
    public class PlapBackwardCompatibilityOptions : PlapOptions
    {
    }
    
    /// <summary>
    /// Uses the same verb name, 'client', as ClientOptions.
    /// </summary>
    [Verb("client", HelpText = "Run as proxy client")]
    public class ProxyOptions : SharedServiceOptions
    {
    }
}
