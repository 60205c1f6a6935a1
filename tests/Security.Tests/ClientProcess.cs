using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The proxy client as a new user starts it: `mono StratusWindowsClient.exe client -c -f -u NAME`, with a home
    /// folder of its own and, when given, the device ID the installer writes (HKLM\Software\Evsatix\DeviceId in
    /// Mono's registry, moved to a folder of the test with MONO_REGISTRY_PATH).
    /// </summary>
    internal sealed class ClientProcess : IDisposable
    {
        private readonly Process _process;
        private readonly BlockingCollection<string> _log = new BlockingCollection<string>();
        public readonly string Home = Path.Combine(Path.GetTempPath(), "evsatix-client-" + Guid.NewGuid().ToString("N"));
        public readonly string PipeName = "evsatix.ui.test" + Guid.NewGuid().ToString("N");

        public ClientProcess(string deviceId, string home = null)
        {
            Home = home ?? Home;
            var registry = Path.Combine(Home, "registry");
            if (deviceId != null)
            {
                var key = Directory.CreateDirectory(Path.Combine(registry, "LocalMachine", "software", "evsatix")).FullName;
                File.WriteAllText(Path.Combine(key, "values.xml"), $"<values>\n<value name=\"DeviceId\" type=\"string\">{deviceId}</value>\n</values>\n");
            }

            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StratusWindowsClient.exe");
            var start = new ProcessStartInfo("mono", $"\"{exe}\" client -c -f -l debug -u {PipeName.Substring("evsatix.ui.".Length)}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["HOME"] = Home;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            _process = Process.Start(start);
            _process.OutputDataReceived += (_, line) => { if (line.Data != null) _log.Add(line.Data); };
            _process.ErrorDataReceived += (_, line) => { if (line.Data != null) _log.Add(line.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        /// <summary>Waits for a log line that contains the text; fails after the timeout.</summary>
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

            Assert.Fail($"the client logged no line with '{text}'");
            return null;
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
                catch (Exception) when (tries < 30 && !_process.HasExited)
                {
                    Thread.Sleep(500);
                }
            }

            return new UiLinkTests.UiClient(pipe);
        }

        public int WaitForExit(int seconds)
        {
            Assert.True(_process.WaitForExit(seconds * 1000), "the client did not end");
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
}
