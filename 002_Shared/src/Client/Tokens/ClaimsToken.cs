namespace Shared.Client.Tokens
{
    /// <summary>
    /// Pairs the raw token with its decoded details; identity depends on the raw Token string only.
    /// </summary>
    public class ClaimsToken
    {
        public ClaimsToken(string token, ClaimsTokenInfo claimsTokenInfo)
        {
            Token = token;
            Info = claimsTokenInfo;
        }

        public ClaimsTokenInfo Info { get; }

        public string Token { get; }

        /// <summary>
        /// Leaves the raw token out of logs.
        /// </summary>
        public override string ToString()
        {
            return $"[ClaimsTokenInfo: '{Info}']";
        }

        public static bool operator ==(ClaimsToken a, ClaimsToken b)
        {
            if (ReferenceEquals(a, b))
                return true;
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
                return false;

            return a.Token == b.Token;
        }

        public static bool operator !=(ClaimsToken a, ClaimsToken b)
        {
            return !(a == b);
        }

        protected bool Equals(ClaimsToken other)
        {
            return Equals(Token, other.Token);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return obj.GetType() == GetType() && Equals((ClaimsToken) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Multiplying by 397 does not change which objects hash alike; only Token takes
                // part.
                return (Token != null ? Token.GetHashCode() : 0) * 397;
            }
        }
    }
}
