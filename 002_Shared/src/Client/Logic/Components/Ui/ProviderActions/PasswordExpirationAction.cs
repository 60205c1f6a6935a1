namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Fixed id, so one expiry notice at a time; the timestamp text is shown as given.
    /// </summary>
    public class PasswordExpirationAction : UserAction
    {
        private const string FixedId = "password-expiration";

        public string ExpirationTimestamp { get; }

        public PasswordExpirationAction(string message, string expirationTimestamp) : base(FixedId, message, null)
        {
            ExpirationTimestamp = expirationTimestamp;
        }

        public override string ToString()
        {
            return "Message: " + Message + ", ExpirationTimestamp: " + ExpirationTimestamp;
        }

        public override string Type => "passwordExpiration";
    }
}
