using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces
{
}
