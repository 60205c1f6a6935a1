using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction.Interfaces
{
    /// <summary>
    /// Takes remedy consumables for processing.
    /// </summary>
    public interface IRemedyConsumer 
    {
        void Consume(IConsumable consumable);
        /// <summary>
        /// Same as Consume, with properties added.
        /// </summary>
        void Consume(IConsumable consumable, ConsumableProperties props);
    }
}
