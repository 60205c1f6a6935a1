using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Openssl.Server
{
    /// <summary>
    /// Accepts connections on a background task and hands each to OnConnectionOpen as a
    /// SocketCommunication.
    /// </summary>
    public abstract class SocketListener : ICommunicationServer
    {
        private readonly string _name;
        private readonly bool _quitOnConnectionLost;
        private Socket _listenerSocket;
        private bool _running;
        public event ConnectionOpenDelegate OnConnectionOpen;

        protected abstract Socket CreateListenerSocket();

        protected SocketListener(string name, bool quitOnConnectionLost = true)
        {
            _name = name;
            _quitOnConnectionLost = quitOnConnectionLost;
        }

        public virtual void Dispose()
        {
            Log.Debug(_name.CreateCallerLog("Disposing"));
            // Cleared first so the SocketException raised by the aborted accept is not treated as
            // a failure and does not restart the listener.
            _running = false;
            _listenerSocket.Dispose();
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
                        // A failed accept replaces the listener socket; the old one is not
                        // disposed here.
                        var communicationSocket = await _listenerSocket.AcceptAsync();
                        if (communicationSocket != null)
                        {
                            NotifyOnConnectionOpen(new SocketCommunication(communicationSocket, _name));
                            // With quitOnConnectionLost true (the default), the loop stops after
                            // the first accepted connection.
                            if (_quitOnConnectionLost)
                            {
                                _running = false;
                                break;
                            }
                        }
                    }
                    catch (SocketException e)
                    {
                        if (!_running) continue;
                        
                        Log.Warn(_name.CreateCallerLog($"Listener stopped working unexpectedly: '{e.Message}'."));
                        StartNewListener();
                    }
                    
                }
            });
        }

        private void StartNewListener()
        {
            try
            {
                Log.Debug(_name.CreateCallerLog("Prepare listening."));
                _listenerSocket = CreateListenerSocket();

                // int.MaxValue asks for the largest backlog; the OS caps it.
                _listenerSocket.Listen(int.MaxValue);
                Log.Info(_name.CreateCallerLog($"Started listening on '{_listenerSocket.LocalEndPoint}'."));
            }
            catch (SocketException e)
            {
                Log.Fatal(_name.CreateCallerLog($"Couldn't start listening due to '{e.Message}'."));
                throw new IOException("Couldn't start listening socket.");
            }
            catch (Exception e)
            {
                Log.Fatal(_name.CreateCallerLog($"Error during listener start: '{e.Message}'."));
                throw;
            }
        }

        private void NotifyOnConnectionOpen(ICommunication socket)
        {
            OnConnectionOpen?.Invoke(socket);
        }
    }
}
