using System.Collections.Generic;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps.Interfaces
{
    public interface IClientAppSourceProvider
    {
        string Id { get; }
        bool SourceChanged { get; }
        bool IsOnline { get; }

        /// <summary>
        /// Returns the source's current apps.
        /// </summary>
        List<ClientApp> ConsumeClientApps();
    }
}
