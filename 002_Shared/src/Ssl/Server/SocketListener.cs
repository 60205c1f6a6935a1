using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Communication.Packaging;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Ssl.Server
{
    /// <summary>
    /// Accepts connections on a socket supplied by a subclass and raises OnConnectionOpen for each
    /// one.
    /// </summary>
    public abstract class SocketListener : ICommunicationServer
    {
        private readonly string _name;
        private readonly bool _quitOnConnectionLost;
        private  Socket _listenerSocket;
        private bool _running;

        public event ConnectionOpenDelegate OnConnectionOpen;

        protected SocketListener(string name, bool quitOnConnectionLost = true)
        {
            _name = name;
            _quitOnConnectionLost = quitOnConnectionLost;
        }

        protected abstract Socket CreateListenerSocket();

        public virtual void Dispose()
        {
            Log.Debug(LogExtensions.CreateCallerLog(_name, "Disposing"));
            // Cleared before disposing the socket so the accept loop treats the resulting
            // SocketException as a normal stop instead of restarting.
            _running = false;
            _listenerSocket?.Dispose();
        }

        public void Start()
        {
            StartNewListener();
            StartAcceptTask();
        }

        private void StartAcceptTask()
        {
            _running = true;
            Task.Run(async () =>
            {
                while (_running)
                {
                    try
                    {
                        var socket = await _listenerSocket.AcceptAsync();

                        if (socket != null)
                        {
                            NotifyOnConnectionOpen(new SocketCommunication(socket, _name));
                            // In single-connection mode the loop ends after the first accepted
                            // client.
                            if (_quitOnConnectionLost)
                            {
                                _running = false;
                                break;
                            }
                        }
                    }
                    catch (SocketException e)
                    {
                        if (!_running)
                        {
                            // Continue re-checks _running, which ends the loop.
                            continue;
                        }
                        Log.Warn(LogExtensions.CreateCallerLog(_name, $"Listener stopped working unexpectedly: '{e.Message}'."));
                        // After an unexpected failure a fresh listener socket replaces the broken
                        // one and accepting resumes.
                        StartNewListener();
                    }
                }
            });
        }

        private void StartNewListener()
        {
            try
            {
                Log.Debug(LogExtensions.CreateCallerLog(_name, "Prepare listening."));
                _listenerSocket = CreateListenerSocket();
                // int.MaxValue asks for the largest backlog the OS allows; the OS caps it.
                _listenerSocket.Listen(int.MaxValue);
                Log.Info(LogExtensions.CreateCallerLog(_name, $"Started listening on '{_listenerSocket.LocalEndPoint}'."));
            }
            catch (SocketException e)
            {
                Log.Fatal(LogExtensions.CreateCallerLog(_name, $"Couldn't start listening due to '{e.Message}'."));
                // Socket errors are surfaced as IOException so callers see one failure type for
                // listener start-up.
                throw new IOException("Couldn't start listening socket.");
            }
            catch (Exception e)
            {
                Log.Fatal(LogExtensions.CreateCallerLog(_name, $"Error during listener start: '{e.Message}'."));
                throw;
            }
        }

        private void NotifyOnConnectionOpen(ICommunication socket)
        {
            OnConnectionOpen?.Invoke(socket);
        }
    }
}
