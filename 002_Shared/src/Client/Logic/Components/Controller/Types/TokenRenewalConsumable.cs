namespace Shared.Client.Logic.Components.Controller.Types;

using System;
using Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Consumable for the token renewal action.
/// </summary>
public class TokenRenewalConsumable : IConsumable
{
    /// <summary>
    /// Called once the token renewal action has finished; the consumer holds no other state.
    /// </summary>
    public Action Done { get; }

    public TokenRenewalConsumable(Action done)
    {
        this.Done = done;
    }
}
