using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Tests that start the program and the stand-ins as processes run alone, after the others, so that the
    /// timing of neither side depends on the other's load.
    /// </summary>
    [CollectionDefinition("Programs", DisableParallelization = true)]
    public class ProgramsCollection
    {
    }

    /// <summary>
    /// The controller stand-in and one gateway stand-in per site, started as the README starts them, on free ports:
    /// a state folder of the test and the shipped data file with the sites' gateways moved to those ports.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        internal static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

        public readonly string State = Path.Combine(Path.GetTempPath(), "evsatix-stand-ins-" + Guid.NewGuid().ToString("N"));
        public readonly Dictionary<string, string> SetupUrls = new Dictionary<string, string>();
        internal readonly LoggedProcess Controller;
        internal readonly List<LoggedProcess> Gateways = new List<LoggedProcess>();

        public StandIns() : this(null)
        {
        }

        internal StandIns(string notify)
        {
            Directory.CreateDirectory(State);
            var data = JObject.Parse(File.ReadAllText(Path.Combine(Root, "stubs", "controller", "data.json")));
            var gatewayPorts = new List<int>();
            foreach (var gateway in data.SelectTokens("sites[*].gateways[*]"))
            {
                gatewayPorts.Add(FreePort());
                gateway["host"] = "127.0.0.1:" + gatewayPorts[gatewayPorts.Count - 1];
            }

            File.WriteAllText(Path.Combine(State, "data.json"), data.ToString());
            Controller = Python("controller", $"--state \"{State}\" --port {FreePort()} --data \"{Path.Combine(State, "data.json")}\"");
            foreach (var _ in data.SelectTokens("identityProviders[*]"))
            {
                var line = Controller.WaitForLog("setup URL (");
                SetupUrls[line.Substring(line.IndexOf('(') + 1, line.IndexOf(')') - line.IndexOf('(') - 1)] = line.Substring(line.LastIndexOf(' ') + 1);
            }

            foreach (var port in gatewayPorts)
            {
                var gateway = Python("gateway", $"--state \"{State}\" --port {port}" + (notify != null ? $" --notify \"{notify}\"" : ""));
                gateway.WaitForLog("listening on");
                Gateways.Add(gateway);
            }
        }

        private static LoggedProcess Python(string stub, string arguments) =>
            new LoggedProcess(new ProcessStartInfo("python3", $"-u \"{Path.Combine(Root, "stubs", stub, stub + ".py")}\" {arguments}"));

        private static string FindRoot(string folder) =>
            File.Exists(Path.Combine(folder, "Security.sln")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar)));

        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A web server on the address that answers every request with the text, until the test run ends.
        /// </summary>
        internal static int WebServer(string address, string text)
        {
            var listener = new TcpListener(IPAddress.Parse(address), 0);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    using (var client = listener.AcceptTcpClient())
                    using (var stream = client.GetStream())
                    {
                        var buffer = new byte[4096];
                        var request = "";
                        while (!request.Contains("\r\n\r\n") && stream.Read(buffer, 0, buffer.Length) is var count && count > 0)
                        {
                            request += Encoding.ASCII.GetString(buffer, 0, count);
                        }

                        var answer = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {text.Length}\r\nConnection: close\r\n\r\n{text}");
                        stream.Write(answer, 0, answer.Length);
                    }
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public void Dispose()
        {
            Gateways.ForEach(gateway => gateway.Dispose());
            Controller.Dispose();
            Directory.Delete(State, true);
        }
    }
}
