using System;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions;

/// <summary>
/// Carries the version range the controller reports it supports, so callers can compare it with the
/// client version.
/// </summary>
public class ControllerApiVersionIncompatibleException : ApiVersionIncompatibleException
{
    public int MaxVersion { get; }
    public int MinVersion { get; }

    /// <summary>
    /// errorContract must not be null; its min and max versions are read in the constructor.
    /// </summary>
    public ControllerApiVersionIncompatibleException(string message, Exception e, NotAcceptableRestErrorContract errorContract) : base(message, e)
    {
        this.MaxVersion = errorContract.MaxSupportedVersion;
        this.MinVersion = errorContract.MinSupportedVersion;
    }
}
