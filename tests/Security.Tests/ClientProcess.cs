using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// A program of the test run whose output lines are kept, so that a test can wait for one.
    /// </summary>
    internal class LoggedProcess : IDisposable
    {
        private readonly Process _process;
        private readonly BlockingCollection<string> _log = new BlockingCollection<string>();

        public LoggedProcess(ProcessStartInfo start)
        {
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            _process = Process.Start(start);
            _process.OutputDataReceived += (_, line) => { if (line.Data != null) _log.Add(line.Data); };
            _process.ErrorDataReceived += (_, line) => { if (line.Data != null) _log.Add(line.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public bool HasExited => _process.HasExited;

        /// <summary>Waits for an output line that contains the text, after those already waited for; fails after the timeout.</summary>
        public string WaitForLog(string text, int seconds = 30)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                if (_log.TryTake(out var line, 200) && line.Contains(text))
                {
                    return line;
                }
            }

            Assert.Fail($"no output line with '{text}'");
            return null;
        }

        public int WaitForExit(int seconds)
        {
            Assert.True(_process.WaitForExit(seconds * 1000), "the program did not end");
            return _process.ExitCode;
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                _process.Kill();
                _process.WaitForExit(5000);
            }
        }
    }

    /// <summary>
    /// The proxy client as a new user starts it: `mono StratusWindowsClient.exe client -c -f -u NAME`, with a home
    /// folder of its own and, when given, the device ID the installer writes (HKLM\Software\Evsatix\DeviceId in
    /// Mono's registry, moved to a folder of the test with MONO_REGISTRY_PATH) with any other values of that key.
    /// </summary>
    internal sealed class ClientProcess : LoggedProcess
    {
        public readonly string PipeName;

        public ClientProcess(string deviceId, string home = null, string registryValues = "") : this(deviceId, home ?? NewHome(), "evsatix.ui.test" + Guid.NewGuid().ToString("N"), registryValues)
        {
        }

        private ClientProcess(string deviceId, string home, string pipeName, string registryValues) : base(Start(deviceId, home, pipeName, registryValues))
        {
            PipeName = pipeName;
        }

        public static string NewHome() => Path.Combine(Path.GetTempPath(), "evsatix-client-" + Guid.NewGuid().ToString("N"));

        private static ProcessStartInfo Start(string deviceId, string home, string pipeName, string registryValues)
        {
            var registry = Path.Combine(home, "registry");
            if (deviceId != null)
            {
                var key = Directory.CreateDirectory(Path.Combine(registry, "LocalMachine", "software", "evsatix")).FullName;
                File.WriteAllText(Path.Combine(key, "values.xml"), $"<values>\n<value name=\"DeviceId\" type=\"string\">{deviceId}</value>\n{registryValues}</values>\n");
            }

            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StratusWindowsClient.exe");
            var start = new ProcessStartInfo("mono", $"\"{exe}\" client -c -f -l debug -u {pipeName.Substring("evsatix.ui.".Length)}");
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            return start;
        }

        public UiLinkTests.UiClient ConnectUi()
        {
            var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
            for (var tries = 0; !pipe.IsConnected; tries++)
            {
                try
                {
                    pipe.Connect(1000);
                }
                catch (Exception) when (tries < 30 && !HasExited)
                {
                    Thread.Sleep(500);
                }
            }

            return new UiLinkTests.UiClient(pipe);
        }
    }

    /// <summary>
    /// The models (setModel) the client sends the UI program.
    /// </summary>
    internal static class Models
    {
        /// <summary>
        /// The first model the client sent since the last message read that fits; the messages before it are dropped.
        /// </summary>
        public static JToken Next(UiLinkTests.UiClient ui, Func<JToken, bool> wanted)
        {
            while (true)
            {
                var message = ui.Next(_ => true);
                if ((string)message["method"] == "setModel" && wanted(message["params"]))
                {
                    return message["params"];
                }
            }
        }

        public static Func<JToken, bool> LoginAsked(string type) => model => (string)model["viewData"]["login"]?["type"] == type;

        public static bool AllSitesUp(JToken model) =>
            (string)model["view"] == "connected" && model["viewData"]["sites"].Any() && model["viewData"]["sites"].All(site => (bool)site["connected"]);
    }
}
