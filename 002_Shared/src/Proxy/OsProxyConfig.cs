using Shared.Debug;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Shared.Proxy
{
    /// <summary>
    /// This class represents the values to be set in a machine for configuring the
    /// default system proxy or for troubleshooting it.
    /// </summary>
    public class OsProxyConfig
    {
        private string _proxyAutoConfigUrl;
        private bool _proxyAutoConfigEnabled;
        private bool _proxyAutoDetectSettingsEnabled;
        private ProxyProperties _httpProxy;
        private ProxyProperties _httpsProxy;
        private ProxyProperties _ftpProxy;
        private ProxyProperties _socksProxy;
        private String _proxyOverride;
        /// <summary>
        /// This is the .pac url
        /// </summary>
        public string AutoConfigUrl
        {
            get { return _proxyAutoConfigUrl; }
            set { _proxyAutoConfigUrl = value; }
        }
        /// <summary>
        /// This is an exclusions list
        /// </summary>
        public string ProxyOverride
        {
            get { return _proxyOverride; }
            set { _proxyOverride = value; }
        }
        /// <summary>
        /// This flag indicates whether the Auto proxy script should be used for implicit proxy identification
        /// </summary>
        public bool IsAutoConfigUrlEnabled
        {
            get { return _proxyAutoConfigEnabled; }
            set { _proxyAutoConfigEnabled = value; }
        }
        /// <summary>
        /// This flag indicates whether the autodiscovery should be used to find a suitable proxy
        /// </summary>
        public bool IsAutoDetectSettingsEnabled
        {
            get { return _proxyAutoDetectSettingsEnabled; }
            set { _proxyAutoDetectSettingsEnabled = value; }
        }
        /// <summary>
        /// The proxy to use for http requests
        /// </summary>
        public ProxyProperties HttpProxy
        {
            get { return _httpProxy; }
            set { _httpProxy = value; }
        }
        /// <summary>
        /// The proxy to use for https requests
        /// </summary>
        public ProxyProperties HttpsProxy
        {
            get { return _httpsProxy; }
            set { _httpsProxy = value; }
        }
        /// <summary>
        /// The proxy to use for ftp requests
        /// </summary>
        public ProxyProperties FtpProxy
        {
            get { return _ftpProxy; }
            set { _ftpProxy = value; }
        }
        /// <summary>
        /// The proxy to use for socks requests
        /// </summary>
        public ProxyProperties SocksProxy
        {
            get { return _socksProxy; }
            set { _socksProxy = value; }
        }
        /// <summary>
        /// This flag indicates whether the user can change the proxy settings afterwards for every
        /// proxy
        /// </summary>
        public bool Enforce { get; set; }
        /// <summary>
        /// This indicates the number of proxies enabled in this configuration
        /// </summary>
        public int TotalProxies
        {
            get
            {
                // Dereferences all four proxies, so none of them may be set to null; the
                // constructor guarantees this only until a setter replaces one.
                return (_httpProxy.IsEnabled ? 1 : 0) + (_httpsProxy.IsEnabled ? 1 : 0)
                                                    + (_ftpProxy.IsEnabled ? 1 : 0) + (_socksProxy.IsEnabled ? 1 : 0);
            }
        }


        /// <summary>
        /// This is a constructor for initialising the default values
        /// </summary>
        public OsProxyConfig()
        {
            _proxyAutoConfigUrl = string.Empty;
            _proxyAutoConfigEnabled = false;
            _proxyAutoDetectSettingsEnabled = false;
            _proxyOverride = "";
            _httpProxy = new ProxyProperties("", "", false)
                             {
                                                                 Server = "",
                                                                 Port = "",
                                                                 IsEnabled = false
                             };
            _httpsProxy = new ProxyProperties("", "", false)
                              {
                                                                  Server = "",
                                                                  Port = "",
                                                                  IsEnabled = false
                              };
            _ftpProxy = new ProxyProperties("", "", false)
                            {
                                                                Server = "",
                                                                Port = "",
                                                                IsEnabled = false
                            };
            _socksProxy = new ProxyProperties("", "", false)
                              {
                                                                  Server = "",
                                                                  Port = "",
                                                                  IsEnabled = false
                              };
        }

        /// <summary>
        /// This method tries to get the content of the .pac file if exists. Otherwise, if needed
        /// the script content is built from the different proxies configured in the OsProxyConfig.
        /// </summary>
        public virtual string GetProxyAutoConfigScript()
        {
            String scriptContent = string.Empty;
            Log.Info(String.Format("Existing proxy settings. PacUrl: {0} PacEnabled: {1} Total Proxies: {2}", this._proxyAutoConfigUrl, this._proxyAutoConfigEnabled, this.TotalProxies));
            // A configured script address wins only when it is also enabled; with an address set
            // but disabled, the code falls through to building a script from the individual
            // proxies.
            if (this._proxyAutoConfigUrl != String.Empty && this._proxyAutoConfigEnabled)
            {
                //Get the content from the PAC script
                try
                {
                    // The download is bounded to 2000 ms and at most 3 redirects; any failure,
                    // including a timeout, is logged and leaves the script empty rather than
                    // throwing.
                    HttpWebRequest pacRequest = (HttpWebRequest)WebRequest.Create(this._proxyAutoConfigUrl);
                    pacRequest.Timeout = 2000;
                    pacRequest.AllowAutoRedirect = true;
                    pacRequest.MaximumAutomaticRedirections = 3;
                    using (var pacResponse = (HttpWebResponse) pacRequest.GetResponse())
                    {
                        string pacContent =
                            new StreamReader(pacResponse.GetResponseStream(), Encoding.UTF8).ReadToEnd();
                        // A body without a FindProxyForURL( call is not treated as a PAC script,
                        // so an error page or unrelated response yields an empty result.
                        if (pacContent.Contains("FindProxyForURL("))
                        {
                            scriptContent = pacContent;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("Couldn't get the current PAC script content - " + ex.Message);
                }
            }
            else if (this.TotalProxies > 1)//We only need to set a PAC script if at least 2 proxies are present as there is already a registry
                                           //setting providing the proxy server and port for one proxy_server
            {
                scriptContent += "function FindProxyForURL(url, host) {\n";
                if (_httpProxy.IsEnabled)
                {
                    // Server and Port are concatenated as they are, so an enabled proxy with an
                    // empty server produces a "PROXY :" entry.
                    scriptContent +=
                        "\n\tif(url.startsWith('http:')){\n" +
                        "\treturn \"PROXY " + _httpProxy.Server + ":" + _httpProxy.Port + "\";\n}";
                }
                if (_httpsProxy.IsEnabled)
                {
                    scriptContent +=
                        "\n\tif(url.startsWith('https:')){\n" +
                        "\treturn \"PROXY " + _httpsProxy.Server + ":" + _httpsProxy.Port + "\";\n}";
                }
                if (_ftpProxy.IsEnabled)
                {
                    scriptContent +=
                        "\n\tif(url.startsWith('ftp:')){\n" +
                        "\treturn \"PROXY " + _ftpProxy.Server + ":" + _ftpProxy.Port + "\";\n}";
                }
                // The SOCKS return has no URL test, so it acts as the fallback for every URL not
                // matched by the earlier protocol checks; it must stay last or it would shadow
                // them.
                if (_socksProxy.IsEnabled)
                {
                    scriptContent +=
                        "\n\treturn \"SOCKS " + _socksProxy.Server + ":" + _socksProxy.Port + "\";\n";
                }
                scriptContent += "\n}\n";
            }
            if (scriptContent != string.Empty)
            {
                // Logged only when a script was obtained or built, to keep empty results out of
                // the debug log.
                Log.Debug("PAC script to use as 2nd option: " + scriptContent);
            }
            return scriptContent;
        }

        public override bool Equals(object obj)
        {
            // A non-OsProxyConfig argument becomes null through the cast and so compares unequal.
            return Equals(obj as OsProxyConfig);
        }
        public bool Equals(OsProxyConfig p)
        {
            // If parameter is null, return false.
            if (Object.ReferenceEquals(p, null))
            {
                return false;
            }
            // Optimization for a common success case.
            if (Object.ReferenceEquals(this, p))
            {
                return true;
            }
            // If run-time types are not exactly the same, return false.
            if (this.GetType() != p.GetType())
            {
                return false;
            }
            // Return true if the fields match.
            return this._proxyAutoDetectSettingsEnabled.Equals(p._proxyAutoDetectSettingsEnabled) &&
                   this._proxyAutoConfigEnabled.Equals(p._proxyAutoConfigEnabled) &&
                   this._proxyAutoConfigUrl.Equals(p._proxyAutoConfigUrl) &&
                   this.HttpProxy.Equals(p.HttpProxy) &&
                   this.HttpsProxy.Equals(p.HttpsProxy) &&
                   this.FtpProxy.Equals(p.FtpProxy) &&
                   this.SocksProxy.Equals(p.SocksProxy) &&
                   this._proxyOverride.Equals(p._proxyOverride);
        }
        public override int GetHashCode()
        {
            // Hashes the same fields that Equals compares, keeping equal configurations at equal
            // hash codes; summing lets different field combinations collide, which only costs
            // lookup speed.
            return _proxyAutoDetectSettingsEnabled.GetHashCode() + _proxyAutoConfigEnabled.GetHashCode() +
                _proxyAutoConfigUrl.GetHashCode() +
                HttpProxy.GetHashCode() +
                HttpsProxy.GetHashCode() +
                FtpProxy.GetHashCode() +
                SocksProxy.GetHashCode() +
                _proxyOverride.GetHashCode();
        }
        public static bool operator ==(OsProxyConfig a, OsProxyConfig b)
        {
            // If both are null, or both are same instance, return true.
            if (System.Object.ReferenceEquals(a, null))
            {
                if (System.Object.ReferenceEquals(b, null))
                {
                    return true;
                }
                return false;
            }

            // Return true if the fields match:
            return a.Equals(b);
        }

        public static bool operator !=(OsProxyConfig a, OsProxyConfig b)
        {
            // Defined through == so the two operators can never disagree.
            return !(a == b);
        }
    }

    /// <summary>
    /// Provider that ignores writes and always reports a fresh default configuration, useful where
    /// no real proxy store is available.
    /// </summary>
    class NullProxyAutoConfig : IProxyAutoConfig
    {
        public void SetOsProxyConfig(OsProxyConfig config)
        {
        }

        public OsProxyConfig GetOsProxyConfig()
        {
            // A new instance is returned on each call, so callers may modify it without affecting
            // later results.
            return new OsProxyConfig();
        }
    }
}
