using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.AutoUpdate.Types
{
    /// <summary>
    /// Wraps an UpdateClientResult so it can be passed where an IConsumable is expected.
    /// </summary>
    public class UpdateClientConsumable : IConsumable
    {
        public UpdateClientResult UpdateResult { get; }

        public UpdateClientConsumable(UpdateClientResult updateResult)
        {
            UpdateResult = updateResult;
        }
    }
}
