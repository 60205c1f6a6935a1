namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    #region Remedy messages

    /// <summary>
    /// Tags each control channel action so it can be dispatched without type checks.
    /// </summary>
    public enum ControlChannelType
    {
        DisplayMessage,
        Otp,
        /// <summary>
        /// Otp has separate members for an error and a seed, so each case can be handled on its
        /// own.
        /// </summary>
        OtpWithError,
        OtpWithSeed,
        Reason,
        RenewPassword,
        Renewal,
        Revocation,
        SessionRemoved
    }

    public interface IControlChannelAction
    {
        ControlChannelType Type { get; }
    }

    #endregion

    #region Token messages

    /// <summary>
    /// A control channel action that targets one token, identified by TokenId.
    /// </summary>
    public interface ITokenAction : IControlChannelAction
    {
        string TokenId { get; }
    }

    #endregion
}
