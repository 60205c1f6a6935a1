namespace Shared.Proxy
{
    public class ProxyProperties
    {
        public bool IsEnabled { get; set; }

        public string Server { get; set; }

        public string Port { get; set; }

        /// <summary>
        /// The defaults are empty strings, not null, because Equals and GetHashCode call methods on
        /// Server and Port.
        /// </summary>
        public ProxyProperties(string server = "", string port = "", bool enabled = false)
        {
            Server = server;
            Port = port;
            IsEnabled = enabled;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ProxyProperties);
        }

        public bool Equals(ProxyProperties p)
        {
            if (ReferenceEquals(p, null))
                return false;

            if (ReferenceEquals(this, p))
                return true;

            // Comparing exact types means a subclass instance never equals a base instance, even
            // with the same fields.
            if (GetType() != p.GetType())
                return false;

            return (IsEnabled.Equals(p.IsEnabled) && Server.Equals(p.Server) && Port.Equals(p.Port));
        }

        public override int GetHashCode()
        {
            // Adding the hashes keeps the value consistent with Equals, since equal objects
            // produce equal sums.
            return Server.GetHashCode() + Port.GetHashCode() + IsEnabled.GetHashCode();
        }

        public static bool operator == (ProxyProperties a, ProxyProperties b)
        {
            // Two nulls compare equal; null and non-null do not. The non-null case goes to Equals.
            if (ReferenceEquals(a, null))
            {
                if (ReferenceEquals(b, null))
                    return true;

                return false;
            }

            return a.Equals(b);
        }

        public static bool operator != (ProxyProperties a, ProxyProperties b)
        {
            return !(a == b);
        }
    }
}
