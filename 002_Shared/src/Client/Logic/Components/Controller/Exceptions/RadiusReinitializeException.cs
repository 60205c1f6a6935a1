using System;

namespace Shared.Client.Logic.Components.Controller.Exceptions;

public class RadiusReinitializeException : Exception
{
    public string ExtraMessage { get; }

    /// <summary>
    /// Reuses the inner exception's message; e must not be null, or the base call throws.
    /// </summary>
    public RadiusReinitializeException(Exception e, string extraMessage) : base(e.Message, e)
    {
        this.ExtraMessage = extraMessage;
    }
}
