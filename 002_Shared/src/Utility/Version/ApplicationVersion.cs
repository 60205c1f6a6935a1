using System.Reflection;

namespace Shared.Utility.Version
{
    /// <summary>
    /// The version of the running program, read from the entry assembly (this library's when there is none).
    /// </summary>
    public class ApplicationVersion
    {
        public string Version { get; }

        private ApplicationVersion(string version)
        {
            Version = version;
        }

        public static ApplicationVersion Current()
        {
            var assembly = Assembly.GetEntryAssembly() ?? typeof(ApplicationVersion).Assembly;
            return new ApplicationVersion(assembly.GetName().Version?.ToString());
        }
    }
}
