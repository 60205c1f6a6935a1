namespace Shared.Client.Types.RsaKey
{
    /// <summary>
    /// Value equality covers both key strings.
    /// </summary>
    public struct RsaKeyPair
    {
        public RsaKeyPair(string publicKey, string privateKey)
        {
            PublicKey = publicKey;
            PrivateKey = privateKey;
        }

        public string PublicKey { get; }
        public string PrivateKey { get; }

        public static bool operator ==(RsaKeyPair a, RsaKeyPair b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(RsaKeyPair a, RsaKeyPair b)
        {
            return !a.Equals(b);
        }

        /// <summary>
        /// Static object.Equals handles null strings on either side.
        /// </summary>
        private bool Equals(RsaKeyPair other)
        {
            return Equals(PublicKey, other.PublicKey) && Equals(PrivateKey, other.PrivateKey);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is RsaKeyPair))
            {
                return false;
            }

            return Equals((RsaKeyPair) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Uses the same two fields as Equals, so equal pairs always hash alike.
                return ((PublicKey != null ? PublicKey.GetHashCode() : 0) * 397) ^
                       (PrivateKey != null ? PrivateKey.GetHashCode() : 0);
            }
        }
    }
}
