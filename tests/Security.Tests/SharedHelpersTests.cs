using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Service;
using Shared.Service.Interfaces;
using Shared.Ssl.Server;
using StreamJsonRpc;
using Xunit;

namespace Security.Tests
{
    public class SharedHelpersTests
    {
        public class EchoService
        {
            [JsonRpcMethod("echo")]
            public string Echo(string text) => text + "!";
        }

        private class TcpServerFactory : IServiceServerCommunicationFactory, IJsonRpcServiceOnConnectionFactory
        {
            public int Port { get; } = StandIns.FreePort();

            public ICommunicationServer Create(string workingDirectory = null, bool start = true)
            {
                var listener = new TcpSocketListener(Port, "test");
                if (start) listener.Start();
                return listener;
            }

            public object CreateService() => new EchoService();
        }

        [Fact]
        public void JsonRpcLineOverTheServiceListenerReachesItsTargetAndTheAnswerEndsInNewline()
        {
            var factory = new TcpServerFactory();
            using var listener = new ServiceListener(factory, factory);
            listener.Start();

            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, factory.Port);
            client.ReceiveTimeout = 10000;
            var stream = client.GetStream();
            var request = Encoding.UTF8.GetBytes("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"echo\",\"params\":[\"hi\"]}\n");
            stream.Write(request, 0, request.Length);

            var answer = new StringBuilder();
            while (!answer.ToString().EndsWith("\n"))
            {
                var buffer = new byte[4096];
                var read = stream.Read(buffer, 0, buffer.Length);
                Assert.NotEqual(0, read);
                answer.Append(Encoding.UTF8.GetString(buffer, 0, read));
            }
            Assert.True(answer.ToString().Contains("\"result\":\"hi!\""), answer.ToString());
        }

        [Fact]
        public void LogWritesMaskedLinesToTheLogFile()
        {
            var folder = Path.Combine(Path.GetTempPath(), "log-" + Guid.NewGuid());
            var previous = Log.Logger;
            try
            {
                Log.Logger = new CompositeLogger(new FileLog(folder, "lite"), null);
                Log.Raw("login {\"user\":\"u\",\"password\":\"secret\"}");

                var text = File.ReadAllText(Path.Combine(folder, "lite.log"));
                Assert.True(text.Contains("\"password\":\"******\"") && !text.Contains("secret"), text);
            }
            finally
            {
                Log.Logger = previous;
                Directory.Delete(folder, true);
            }
        }
    }
}
