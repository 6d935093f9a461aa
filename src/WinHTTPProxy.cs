/*
 * Reads the current user's IE proxy settings through WinHTTP, then runs WPAD auto-detection three
 * ways (DHCP only, DNS A only, and both) and records the results.
 * GetWinHttpProxySettingsAndDoWpadDiagnosis is the entry point: it copies the IE settings into a
 * WinHTTPProxyInfoContainer, and then DoAllWPADDetection fills that container's dhcp, dns and full
 * slots through ref parameters. Each run gets its own copy of one shared auto-proxy options struct
 * and opens and closes its own WinHTTP session. It records the detected config URL, how long
 * detection and proxy resolution took, and the proxy and bypass strings.
 */
using System;
using System.Runtime.InteropServices;

namespace IEDiagDLL
{
    class WinHTTPProxy
    {
            #region WinHTTP P/Invoke

            // dwAccessType values (also for WINHTTP_PROXY_INFO::dwAccessType)
            public const int WINHTTP_ACCESS_TYPE_NO_PROXY = 1;
            // WINHTTP_AUTOPROXY_OPTIONS flags
            public const uint WINHTTP_AUTOPROXY_AUTO_DETECT = 0x00000001;
            /// <summary>
            /// Tells WinHTTP to run the auto-config script inside this process rather than through
            /// the autoproxy service.
            /// </summary>
            public const uint WINHTTP_AUTOPROXY_RUN_INPROCESS = 0x00010000;

            // dwAutoDetectFlags
            public const uint WINHTTP_AUTO_DETECT_TYPE_DHCP = 0x00000001;
            public const uint WINHTTP_AUTO_DETECT_TYPE_DNS_A = 0x00000002;

            // Values passed to WinHttpOpen
            public const string WINHTTP_NO_PROXY_NAME = null;
            public const string WINHTTP_NO_PROXY_BYPASS = null;

            [DllImport("winhttp.dll", EntryPoint = "WinHttpGetIEProxyConfigForCurrentUser", SetLastError = true)]
            public static extern bool WinHttpGetIEProxyConfigForCurrentUser(ref WINHTTP_CURRENT_USER_IE_PROXY_CONFIG pProxyConfig);

            [DllImport("winhttp.dll", EntryPoint = "WinHttpGetProxyForUrl")]
            public static extern bool WinHttpGetProxyForUrl(
                IntPtr handle,
                [MarshalAs(UnmanagedType.LPWStr)] string url,
                ref WINHTTP_AUTOPROXY_OPTIONS proxyOptions,
                out WINHTTP_PROXY_INFO proxyInfo
                );

            [DllImport("winhttp.dll", EntryPoint = "WinHttpDetectAutoProxyConfigUrl")]
            public static extern bool WinHttpDetectAutoProxyConfigUrl(
                uint autoDetectFlags,
                [MarshalAs(UnmanagedType.LPWStr)] out string url
                );

            [DllImport("winhttp.dll", EntryPoint = "WinHttpOpen", SetLastError = true)]
            public static extern IntPtr WinHttpOpen(
                [MarshalAs(UnmanagedType.LPWStr)]string pwszUserAgent,
                int dwAccessType,
                [MarshalAs(UnmanagedType.LPWStr)]string pwszProxyName,
                [MarshalAs(UnmanagedType.LPWStr)]string pwszProxyBypass,
                int dwFlags
                );

            [DllImport("winhttp.dll", EntryPoint = "WinHttpCloseHandle")]
            public static extern bool WinHttpCloseHandle(IntPtr handle);

            /// <summary>
            /// Sequential layout keeps the field order identical to the native struct, so fields
            /// must not be reordered or removed.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct WINHTTP_AUTOPROXY_OPTIONS
            {
                public uint dwFlags;
                public uint dwAutoDetectFlags;
                [MarshalAs(UnmanagedType.LPWStr)]
                public string lpszAutoConfigUrl;
                public IntPtr lpvReserved;
                public uint dwReserved;
                [MarshalAs(UnmanagedType.Bool)]
                public bool fAutoLoginIfChallenged;
            }

            /// <summary>
            /// C# structs default to sequential layout, so this field order must match the native
            /// IE proxy config struct even without the attribute.
            /// </summary>
            public struct WINHTTP_CURRENT_USER_IE_PROXY_CONFIG
            {
                [MarshalAs(UnmanagedType.Bool)]
                public bool AutoDetect;
                [MarshalAs(UnmanagedType.LPWStr)]
                public string AutoConfigUrl;
                [MarshalAs(UnmanagedType.LPWStr)]
                public string Proxy;
                [MarshalAs(UnmanagedType.LPWStr)]
                public string ProxyBypass;
            }
            
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct WINHTTP_PROXY_INFO
            {
                public uint dwAccessType;
                [MarshalAs(UnmanagedType.LPWStr)]
                public string lpszProxy;
                [MarshalAs(UnmanagedType.LPWStr)]
                public string lpszProxyBypass;
            }
            #endregion
        
		/// <summary>
		/// The first four fields come from the IE proxy settings. Each DetectionContainer holds one
		/// WPAD run: dhcp for DHCP only, dns for DNS A only, full for both.
		/// </summary>
		public struct WinHTTPProxyInfoContainer
            {
            public bool fAutoDetect;
            public string sAutoConfigUrl;
            public string sProxy;
            public string sProxyBypass;
            public DetectionContainer dhcp;
            public DetectionContainer dns;
            public DetectionContainer full;
            }

        /// <summary>
        /// Any field whose step fails or is skipped keeps its default value, which is TimeSpan.Zero
        /// or null.
        /// </summary>
        public struct DetectionContainer
            {
		        public TimeSpan sDetectionTime;
		        public string sDetectedUrl;
		        public TimeSpan sGetProxyForUrlTime;
		        public string sProxy;
		        public string sBypass;
            } 

		/// <summary>
		/// The options struct is passed by value, so each run sets dwAutoDetectFlags on its own
		/// copy and later runs never see an earlier run's flag.
		/// </summary>
		public void DoAllWPADDetection(ref WinHTTPProxyInfoContainer whpicontainer)
		{
                WINHTTP_AUTOPROXY_OPTIONS autoProxyOptions = new WINHTTP_AUTOPROXY_OPTIONS();
                // Auto-detection is requested with no explicit config URL, so WinHTTP must
                // discover the script itself by the method given in dwAutoDetectFlags.
                autoProxyOptions.dwFlags = WinHTTPProxy.WINHTTP_AUTOPROXY_AUTO_DETECT | WinHTTPProxy.WINHTTP_AUTOPROXY_RUN_INPROCESS;
                autoProxyOptions.lpszAutoConfigUrl = null;
                autoProxyOptions.dwReserved = 0;
                autoProxyOptions.fAutoLoginIfChallenged = false;

                DoWPADDetection(WinHTTPProxy.WINHTTP_AUTO_DETECT_TYPE_DHCP, autoProxyOptions, ref whpicontainer.dhcp);
                DoWPADDetection(WinHTTPProxy.WINHTTP_AUTO_DETECT_TYPE_DNS_A, autoProxyOptions, ref whpicontainer.dns);
                DoWPADDetection(WinHTTPProxy.WINHTTP_AUTO_DETECT_TYPE_DHCP | WinHTTPProxy.WINHTTP_AUTO_DETECT_TYPE_DNS_A, autoProxyOptions, ref whpicontainer.full);
        }

        /// <summary>
        /// Runs two separate timed steps for one detection method. First it looks for the config
        /// URL, then it resolves the proxy for a fixed test URL.
        /// </summary>
        private void DoWPADDetection(uint flag, WINHTTP_AUTOPROXY_OPTIONS option,ref DetectionContainer detectionContainer)
        {
            WINHTTP_PROXY_INFO proxyInfo = new WINHTTP_PROXY_INFO();
            IntPtr hSession;
            // A fixed URL whose proxy is resolved; only the resulting proxy and bypass strings are
            // kept.
            string sUrl = "http://www.windowsupdate.com";
            bool bResult = false;

            string url;
            // Timing uses wall-clock DateTime.Now differences, so the precision is limited to the
            // system clock's resolution.
            DateTime start = DateTime.Now;
            TimeSpan diff;

            // On failure, neither sDetectionTime nor sDetectedUrl is written, so both keep their
            // defaults (zero and null in a fresh container).
            if (WinHttpDetectAutoProxyConfigUrl(flag, out url))
            {
                diff = DateTime.Now - start;
                detectionContainer.sDetectionTime = diff;
                detectionContainer.sDetectedUrl = url;
                url = null;
            }

            // WinHttpGetProxyForUrl performs its own discovery with this flag, so its measured
            // time also includes detection, not just script execution.
            option.dwAutoDetectFlags = flag;
            // The session is only needed as a handle for WinHttpGetProxyForUrl, so it is opened
            // with no proxy of its own. If opening fails, the method returns with the resolution
            // time and the proxy fields left unset.
            hSession = WinHTTPProxy.WinHttpOpen("httpTest", WinHTTPProxy.WINHTTP_ACCESS_TYPE_NO_PROXY, WinHTTPProxy.WINHTTP_NO_PROXY_NAME, WinHTTPProxy.WINHTTP_NO_PROXY_BYPASS, 0);
            if (hSession == IntPtr.Zero)
                return;
            start = DateTime.Now;
            bResult = WinHttpGetProxyForUrl(hSession, sUrl, ref option, out proxyInfo);
            diff = DateTime.Now - start;
            // The elapsed time is stored whether or not the resolution succeeded.
            detectionContainer.sGetProxyForUrlTime = diff;

            // On failure, sProxy and sBypass are not written, so they stay null in a fresh
            // container.
            if (bResult)
            {
                detectionContainer.sProxy = proxyInfo.lpszProxy;
                detectionContainer.sBypass = proxyInfo.lpszProxyBypass;
            }
            WinHTTPProxy.WinHttpCloseHandle(hSession);
        }

		/// <summary>
		/// The IE settings are copied before detection runs. The container is passed by ref so its
		/// three detection slots are filled in place and then returned.
		/// </summary>
		public WinHTTPProxyInfoContainer GetWinHttpProxySettingsAndDoWpadDiagnosis()
		{
                WinHTTPProxyInfoContainer whp = new WinHTTPProxyInfoContainer();
                WINHTTP_CURRENT_USER_IE_PROXY_CONFIG whpconfig = GetWinHttpProxySettings();
                whp.fAutoDetect = whpconfig.AutoDetect;
                whp.sAutoConfigUrl = whpconfig.AutoConfigUrl;
                whp.sProxy = whpconfig.Proxy;
                whp.sProxyBypass = whpconfig.ProxyBypass;

                DoAllWPADDetection(ref whp);
                return whp;
        }

        /// <summary>
        /// The call's return value is not used. If the call fails, the result keeps its default
        /// values: false and three nulls.
        /// </summary>
        private WINHTTP_CURRENT_USER_IE_PROXY_CONFIG GetWinHttpProxySettings()
        {
            WINHTTP_CURRENT_USER_IE_PROXY_CONFIG currentConfig = new WINHTTP_CURRENT_USER_IE_PROXY_CONFIG();

            // query IE proxy configuration for current user
            WinHttpGetIEProxyConfigForCurrentUser(ref currentConfig);

            return currentConfig;
        }
    }
}
