namespace Shared.Client.Tokens
{
    /// <summary>
    /// One gateway of a site; Weight is carried as given and nothing here checks its range.
    /// </summary>
    public class GatewayInfo
    {
        public string Name { get; set; }

        public string Host { get; set; }

        public ConnectionHandshake VpnProtocol { get; set; }

        public int Weight { get; set; }

        public override string ToString()
        {
            return $"Id: {Name}, Host: {Host}, VpnProtocol: {VpnProtocol}, Weight: {Weight}";
        }
    }
}
