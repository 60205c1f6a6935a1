using System.Collections.Generic;
using System.Security.Cryptography;

namespace Stratus.WindowsClient.SettingsManagement.DpApi {
    /// <summary>
    /// A string map that implementers protect with DPAPI when it is stored.
    /// </summary>
    public interface IDpApiDictionary {
        IDictionary<string, string> Dictionary { get; set; }
    }
}
