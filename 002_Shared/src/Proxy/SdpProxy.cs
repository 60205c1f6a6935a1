using System.Runtime.InteropServices;
using System;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Proxy
{
    public delegate void OnProxyControlChannelMessageReceivedDelegate(string siteId, Object message);
    public delegate void OnProxyControlChannelErrorReceivedDelegate(string siteId);
    public delegate void OnUpdatePacDelegate(string pac, OsProxyConfig config);
    public delegate void OnProxySiteStatusChangedDelegate(Sites sites, string ip4, string ip6);

    /// <summary>
    /// P/Invoke bindings to the native proxy engine, which is driven through the opaque handle
    /// returned by sdp_proxy_new.
    /// </summary>
    public static class SdpProxyWrapper
    {
        #region public structure and methods
        /// <summary>
        /// Cdecl must match the native side's calling convention, or the stack is corrupted when a
        /// callback returns.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ProxyErrorCallback(string message, IntPtr param);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ProxyLogCallback(string message, int level);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ProxyPacCallback(string pacurl);

        /// <summary>
        /// The native side passes a buffer pointer and its length, so the bytes must be copied out
        /// during the call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void VpnCtrlCallback(long id, IntPtr buf, int len, IntPtr param);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void VpnCloseCallback(long id, IntPtr param);

        #endregion


        #region DLL
        /// <summary>
        /// The returned handle is the first argument of every other call and is released with
        /// sdp_proxy_free.
        /// </summary>
        [DllImport(DLLNAME)]
        public static extern IntPtr sdp_proxy_new();

        /// <summary>
        /// The delegate is handed over as a raw function pointer, so the managed delegate must stay
        /// referenced as long as the engine can call it, or the collector may free it.
        /// </summary>
        [DllImport(DLLNAME)]
        public static extern long sdp_proxy_set_logcallback(IntPtr p, [MarshalAs(UnmanagedType.FunctionPtr)] ProxyLogCallback logCallback, int logLevel);

        [DllImport(DLLNAME)]
        public static extern long sdp_proxy_set_errorcallback(IntPtr p, [MarshalAs(UnmanagedType.FunctionPtr)] ProxyErrorCallback errorCallback, IntPtr errparam);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_set_paccallback(IntPtr p, [MarshalAs(UnmanagedType.FunctionPtr)] ProxyPacCallback pacCallback);

        /// <summary>
        /// Port is the first port of a range and num the count; SByte limits the count to 127.
        /// </summary>
        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_set_listen_port_range(IntPtr p, UInt16 port, SByte num);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_set_pac_listen_port_range(IntPtr p, UInt16 port, SByte num);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_set_listen_host(IntPtr p, String host);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_set_pac_listen_host(IntPtr p, String host);

        /// <summary>
        /// The returned gateway id is what routes and sdp_proxy_del_gateway refer to.
        /// </summary>
        [DllImport(DLLNAME)]
        public static extern long sdp_proxy_add_gateway(IntPtr p, String name, String ipv4, String ipv6,
                IntPtr connectionHandler, [MarshalAs(UnmanagedType.FunctionPtr)] VpnCtrlCallback vpnCtrlCallback, IntPtr ctrlparam,
                [MarshalAs(UnmanagedType.FunctionPtr)] VpnCloseCallback vpnCloseCallback, IntPtr closeparam);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_del_gateway(IntPtr p, long gwId);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_add_route(IntPtr p, String ip, String cidr, long gwId);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_del_route(IntPtr p, String ip, String cidr, long gwId);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_add_dns_server(IntPtr p, String dns);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_add_excluded_route(IntPtr p, String ip, String cidr, long gwId);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_del_excluded_route(IntPtr p, String ip, String cidr, long gwId);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_add_dns_search_domain(IntPtr p, String search);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_setup_dns_rewriter(IntPtr p, String dnsServers, String dnsSearchDomains);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_set_default_proxy(IntPtr p, String defaultProxy);

        [DllImport(DLLNAME)]
        // Add no proxy regexp
        public static extern void sdp_proxy_add_noproxy_regexp(IntPtr p, String regex);

        [DllImport(DLLNAME)]
        // Set priavte/internal pac script for proxy acceptance
        public static extern void sdp_proxy_set_current_pac_script(IntPtr p, String pacScript);

        [DllImport(DLLNAME)]
        // Update priavte/internal pac script for proxy acceptance
        public static extern void sdp_proxy_update_current_pac_script(IntPtr p, String pacScript);

        /// <summary>
        /// Returns an int status; sdp_proxy_stop ends the run.
        /// </summary>
        [DllImport(DLLNAME)]
        public static extern int sdp_proxy_run(IntPtr p);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_stop(IntPtr p);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_free(IntPtr p);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_reset(IntPtr p);

        #endregion
        /// <summary>
        /// Name without extension so the runtime can resolve the platform-specific library file.
        /// </summary>
        private const string DLLNAME = "sdp_proxy";
    }
}
