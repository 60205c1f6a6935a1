using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps
{
    /// <summary>
    /// The apps one site's gateway reports, and whether the site is online. Written from the control
    /// channel and site threads, consumed by the client app logic.
    /// </summary>
    public class ClientAppSource : IClientAppSourceProvider
    {
        private readonly object _lock = new object();
        private List<ClientApp> _clientApps = new List<ClientApp>();
        private bool _isOnline;

        public event Action<string> OnSourceChanged;

        public string Id { get; }
        public bool SourceChanged { get; private set; }

        public bool IsOnline
        {
            get => _isOnline;
            set
            {
                _isOnline = value;
                Changed();
            }
        }

        public List<ClientApp> ClientApps
        {
            set
            {
                lock (_lock)
                {
                    _clientApps = value;
                }

                Changed();
            }
        }

        public ClientAppSource(string siteId)
        {
            Id = siteId;
        }

        public void Clear()
        {
            ClientApps = new List<ClientApp>();
        }

        public List<ClientApp> ConsumeClientApps()
        {
            lock (_lock)
            {
                SourceChanged = false;
                return new List<ClientApp>(_clientApps);
            }
        }

        private void Changed()
        {
            lock (_lock)
            {
                SourceChanged = true;
            }

            OnSourceChanged?.Invoke(Id);
        }
    }
}
