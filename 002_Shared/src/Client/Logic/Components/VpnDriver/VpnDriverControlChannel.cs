/*
 * Exposes one site's share of a shared VPN driver connection as a text message stream. Driver
 * messages for the matching site id are turned back into JSON text and queued in an unbounded
 * channel, which readers drain either blocking or awaiting. Outgoing text is buffered until it
 * holds a newline, then parsed as JSON and sent to the driver wrapped with the site id. One
 * cancellation token source is tripped by a lost connection, a site error or Dispose, and it turns
 * pending reads into IOException. The constructor attaches the event handlers, and only Dispose
 * detaches them.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriverControlChannel : ITextMessageCommunication
    {
        private readonly IVpnDriverControlChannelCommunication _vpnDriverCommunication;
        private readonly string _siteId;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Unbounded, so TryWrite from driver event handlers never has to wait for room while the
        /// writer is open.
        /// </summary>
        private readonly Channel<string> _incomingMessages = System.Threading.Channels.Channel.CreateUnbounded<string>();
        /// <summary>
        /// Holds sent text that has no newline yet; it is read and changed only under _writeLock.
        /// </summary>
        private string _sendBuffer = "";
        private readonly object _writeLock = new object();

        public VpnDriverControlChannel(IVpnDriverControlChannelCommunication vpnDriverCommunication, string siteId)
        {
            _siteId = siteId;
            _vpnDriverCommunication = vpnDriverCommunication;

            // These subscriptions make the driver keep this instance alive until Dispose removes
            // them.
            vpnDriverCommunication.OnControlChannelMessageReceived += FilterIncomingMessage;
            vpnDriverCommunication.OnControlChannelErrorReceived += Disconnect;
            vpnDriverCommunication.OnConnectionChanged += ConnectionChanged;
        }

        private void FilterIncomingMessage(string siteId, object message)
        {
            // The driver raises events for every site, so messages for other site ids are dropped
            // here.
            if (siteId != _siteId)
            {
                return;
            }

            // The message arrives as an object, and serializing it again produces the JSON text
            // that readers receive.
            string json = Serializer.ToJson(message);

            try
            {
                // Once Dispose has completed the writer, TryWrite returns false and the message is
                // discarded.
                _incomingMessages.Writer.TryWrite(json);
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void ConnectionChanged(bool connected)
        {
            // A driver disconnect cancels this channel whatever its site, since every site shares
            // the connection.
            if (!connected)
            {
                _cancellationTokenSource.Cancel();
            }
        }

        private void Disconnect(string siteId)
        {
            if (siteId != _siteId)
            {
                return;
            }

            // Cancellation cannot be undone, so after this the instance stays unreadable.
            _cancellationTokenSource.Cancel();
        }

        public string ReadMessage()
        {
            try
            {
                var readTask = _incomingMessages.Reader.ReadAsync(_cancellationTokenSource.Token).AsTask();

                // The task's GetResult waits for the message; the ValueTask's Result would throw while
                // the read is still pending.
                return readTask.GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported as IOException, so callers treat a lost connection as a
                // broken stream.
                throw new IOException("Vpnd connection is lost.");
            }
            catch (ChannelClosedException)
            {
                // Raised once the writer is completed and the queue is empty.
                throw new IOException("Connection already closed.");
            }
        }

        public async Task<string> ReadMessageAsync()
        {
            try
            {
                return await _incomingMessages.Reader.ReadAsync(_cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                throw new IOException("Vpnd connection is lost.");
            }
            catch (ChannelClosedException)
            {
                throw new IOException("Connection already closed.");
            }
        }

        public void SendMessage(string message)
        {
            lock (_writeLock)
            {
                // For example, sending "{\"a\":" only buffers it, and a later "1}\n" completes the
                // text so that "{\"a\":1}\n" goes out as one message.
                _sendBuffer += message;

                if (_sendBuffer.IndexOf('\n') == -1)
                {
                    return;
                }

                var sendBuffer = _sendBuffer;
                _sendBuffer = "";

                var controlChannelMessage = new VpnDriverControlChannelMessageContract
                {
                    SiteId = _siteId,
                    Message = JsonConvert.DeserializeObject(sendBuffer),
                };
                // The send happens inside the lock, so completed messages reach the driver in the
                // order they were finished.
                _vpnDriverCommunication.SendControlChannelMessage(controlChannelMessage);
            }
        }

        public Task SendMessageAsync(string message)
        {
            // Runs the blocking send on the thread pool, so the order between concurrent async
            // calls depends on scheduling.
            return Task.Run(() =>
            {
                SendMessage(message);
            });
        }

        /// <summary>
        /// The driver outlives its channels, so the handlers are detached first. Cancel then wakes
        /// pending readers with IOException; completing the writer makes any later TryWrite fail,
        /// which FilterIncomingMessage ignores.
        /// </summary>
        public void Dispose()
        {
            _vpnDriverCommunication.OnControlChannelMessageReceived -= FilterIncomingMessage;
            _vpnDriverCommunication.OnControlChannelErrorReceived -= Disconnect;
            _vpnDriverCommunication.OnConnectionChanged -= ConnectionChanged;

            try
            {
                _cancellationTokenSource.Cancel();
                _incomingMessages?.Writer.Complete();
            }
            catch (ThreadAbortException)
            {
            }
        }
    }
}
