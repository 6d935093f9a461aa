/*
 * Reads and writes one connection's WinINET proxy settings through a per-connection option list
 * kept in unmanaged memory. CreateList builds the list, with each option's value slot zeroed, and
 * FreeList releases it. ValuePointer finds each value slot from the pointer size. QueryOptions and
 * SetToWinINET pass the list to InternetQueryOptionW or InternetSetOptionW with a null internet
 * handle. GetFromWinINET fills the public fields from five options, and SetToWinINET writes the
 * same five options back. GetUsersProxySettings reads eight options into a report container.
 * Strings that WinINET returns are freed after reading, and strings this code allocates are freed
 * after setting.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace IEDiagDLL
{
    /// <summary>
    /// Reads and writes the proxy settings of one WinINET connection through the per-connection
    /// options. A null connection name means the LAN (default) connection.
    /// </summary>
    class WinINETProxyInfo
    {
        #region WinINET P/Invoke

        /// <summary>
        /// Option code that makes InternetQueryOptionW and InternetSetOptionW take an
        /// INTERNET_PER_CONN_OPTION_LIST.
        /// </summary>
        public const int INTERNET_OPTION_PER_CONNECTION_OPTION = 75;

        /// <summary>
        /// These option IDs decide how QueryOptions reads each value slot: as an int, a FILETIME or
        /// a string pointer.
        /// </summary>
        public const int INTERNET_PER_CONN_FLAGS = 1;
        public const int INTERNET_PER_CONN_PROXY_SERVER = 2;
        public const int INTERNET_PER_CONN_PROXY_BYPASS = 3;
        public const int INTERNET_PER_CONN_AUTOCONFIG_URL = 4;
        public const int INTERNET_PER_CONN_AUTODISCOVERY_FLAGS = 5;
        public const int INTERNET_PER_CONN_AUTOCONFIG_RELOAD_DELAY_MINS = 7;
        public const int INTERNET_PER_CONN_AUTOCONFIG_LAST_DETECT_TIME = 8;
        public const int INTERNET_PER_CONN_AUTOCONFIG_LAST_DETECT_URL = 9;

        // INTERNET_PER_CONN_FLAGS values
        public const int PROXY_TYPE_DIRECT = 0x1;
        /// <summary>
        /// Bit flags combined in the INTERNET_PER_CONN_FLAGS value.
        /// </summary>
        public const int PROXY_TYPE_PROXY = 0x2;
        public const int PROXY_TYPE_AUTO_PROXY_URL = 0x4;
        public const int PROXY_TYPE_AUTO_DETECT = 0x8;

        [StructLayout(LayoutKind.Sequential)]
        public struct INTERNET_PER_CONN_OPTION_LIST
        {
            /// <summary>
            /// CreateList sets this to the struct's own marshalled size.
            /// </summary>
            public int dwSize;
            /// <summary>
            /// Zero selects the LAN connection; otherwise it points to a UTF-16 connection name.
            /// </summary>
            public IntPtr pszConnection;
            public int dwOptionCount;
            public int dwOptionError;
            /// <summary>
            /// Points to an array of dwOptionCount INTERNET_PER_CONN_OPTION elements, each
            /// OptionSize bytes.
            /// </summary>
            public IntPtr pOptions;
        }

        [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool InternetQueryOptionW(IntPtr hInternet, int dwOption, ref INTERNET_PER_CONN_OPTION_LIST lpBuffer, ref int lpdwBufferLength);

        [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool InternetSetOptionW(IntPtr hInternet, int dwOption, ref INTERNET_PER_CONN_OPTION_LIST lpBuffer, int dwBufferLength);

        [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool InternetGetConnectedStateExW(out int lpdwFlags, [Out] char[] lpszConnectionName, int dwNameLen, int dwReserved);

        #endregion

        /// <summary>
        /// The connection's settings as the SWPAD report writes them.
        /// </summary>
        public struct WinINETProxyInfoContainer
        {
            public string sScriptURL;
            public string sDiscoveryFlags;
            public string sProxyDetectionFlags;
            public string sWpadDetectionFlags;
            public string sHostsThatBypass;
            public string sSocksProxy;
            public int iReloadDelayMins;
            public string sLastDetectTime;
            public string sAutoDetectedScriptURL;
            public string sCacheEntryExpireTime;
        }

        /// <summary>
        /// The options GetFromWinINET reads and SetToWinINET writes, in the order of their fields.
        /// </summary>
        private static readonly int[] s_connectionOptions = { INTERNET_PER_CONN_FLAGS, INTERNET_PER_CONN_PROXY_SERVER, INTERNET_PER_CONN_PROXY_BYPASS, INTERNET_PER_CONN_AUTOCONFIG_URL, INTERNET_PER_CONN_AUTODISCOVERY_FLAGS };

        /// <summary>
        /// Null means the LAN connection, since CreateList then passes a zero connection pointer.
        /// </summary>
        private string m_sConnectionName;

        public bool bAutoDetect;
        public bool bUseManualProxies;
        public bool bAllowDirect;
        public string sFtpProxy;
        public string sHttpProxy;
        public string sHttpsProxy;
        public string sSocksProxy;
        /// <summary>
        /// The fields starting with an underscore hold WinINET's raw strings and discovery flags,
        /// without any parsing.
        /// </summary>
        public string _sHostsThatBypass;
        public string _sScriptURL;
        public int _iDiscoveryFlags;

        public WinINETProxyInfo(string connectionName)
        {
            m_sConnectionName = connectionName;
        }

        /// <summary>
        /// Reads the connection's options; the proxy server string is split into its four
        /// protocols ("ftp=a;http=b;..."), or a single server is used for all of them.
        /// </summary>
        public bool GetFromWinINET()
        {
            object[] values;
            if (!QueryOptions(s_connectionOptions, out values))
                return false;

            // The values follow the order of s_connectionOptions: flags, proxy server, bypass
            // list, script URL and discovery flags.
            int flags = (int)values[0];
            bAllowDirect = (flags & PROXY_TYPE_DIRECT) != 0;
            bUseManualProxies = (flags & PROXY_TYPE_PROXY) != 0;
            // The auto proxy URL bit is not kept. On writing, SetToWinINET sets it from whether
            // _sScriptURL is empty.
            bAutoDetect = (flags & PROXY_TYPE_AUTO_DETECT) != 0;
            _sHostsThatBypass = (string)values[2];
            _sScriptURL = (string)values[3];
            _iDiscoveryFlags = (int)values[4];

            string proxyServer = (string)values[1] ?? String.Empty;
            // A string without '=' is one server for all four protocols. For example, "proxy:8080"
            // fills every field, and the loop below finds no pairs. For "ftp=a:21;http=b:80", all
            // fields start empty, ftp and http are filled, and https and socks stay empty.
            sFtpProxy = sHttpProxy = sHttpsProxy = sSocksProxy = (proxyServer.IndexOf('=') < 0) ? proxyServer : String.Empty;
            foreach (string entry in proxyServer.Split(';'))
            {
                // Splitting into at most two parts keeps any later '=' as part of the value.
                string[] pair = entry.Split(new char[] { '=' }, 2);
                if (pair.Length != 2)
                    continue;
                // Keys are matched without regard to case and culture. Unknown keys are ignored.
                switch (pair[0].Trim().ToLower(CultureInfo.InvariantCulture))
                {
                    case "ftp": sFtpProxy = pair[1]; break;
                    case "http": sHttpProxy = pair[1]; break;
                    case "https": sHttpsProxy = pair[1]; break;
                    case "socks": sSocksProxy = pair[1]; break;
                }
            }
            return true;
        }

        /// <summary>
        /// Writes the fields back as the connection's options.
        /// </summary>
        public bool SetToWinINET()
        {
            // For example, auto-detect plus manual proxy with no script URL gives 0x2 | 0x8 = 0xA.
            int flags = (bAllowDirect ? PROXY_TYPE_DIRECT : 0) | (bUseManualProxies ? PROXY_TYPE_PROXY : 0) |
                        (bAutoDetect ? PROXY_TYPE_AUTO_DETECT : 0) | (String.IsNullOrEmpty(_sScriptURL) ? 0 : PROXY_TYPE_AUTO_PROXY_URL);

            string proxyServer = sHttpProxy;
            // When all four protocols match, one server string is written, so "proxy:8080" makes
            // the round trip unchanged. Otherwise every protocol is written out, and empty ones
            // come out as, for example, "ftp=;".
            if (sFtpProxy != sHttpProxy || sHttpsProxy != sHttpProxy || sSocksProxy != sHttpProxy)
                proxyServer = "ftp=" + sFtpProxy + ";http=" + sHttpProxy + ";https=" + sHttpsProxy + ";socks=" + sSocksProxy;

            int[] options = s_connectionOptions;
            // Boxed ints are written straight into their slots. Strings become newly allocated
            // UTF-16 copies, and null is written as an empty string.
            object[] values = new object[] { flags, proxyServer, _sHostsThatBypass, _sScriptURL, _iDiscoveryFlags };

            INTERNET_PER_CONN_OPTION_LIST list = CreateList(options);
            try
            {
                for (int i = 0; i < options.Length; i++)
                {
                    IntPtr value = ValuePointer(list, i);
                    if (values[i] is int)
                        Marshal.WriteInt32(value, (int)values[i]);
                    else
                        Marshal.WriteIntPtr(value, Marshal.StringToHGlobalUni((string)values[i] ?? String.Empty));
                }
                // A null internet handle sets the global per-connection settings, not the settings
                // of one session.
                return InternetSetOptionW(IntPtr.Zero, INTERNET_OPTION_PER_CONNECTION_OPTION, ref list, Marshal.SizeOf(list));
            }
            finally
            {
                // Frees every string allocated above, picked out by its value not being an int. A
                // slot that was never written still holds the zero that CreateList put there, and
                // FreeHGlobal ignores zero.
                for (int i = 0; i < options.Length; i++)
                {
                    if (!(values[i] is int))
                        Marshal.FreeHGlobal(Marshal.ReadIntPtr(ValuePointer(list, i)));
                }
                FreeList(list);
            }
        }

        /// <summary>
        /// Returns the connection's settings for the report. A failed query leaves the container
        /// empty.
        /// </summary>
        public WinINETProxyInfoContainer GetUsersProxySettings()
        {
            // A failed query returns this container with every string null and the delay at 0.
            WinINETProxyInfoContainer container = new WinINETProxyInfoContainer();
            object[] values;
            // These eight options fill values at indices 0 to 7, in the order listed.
            if (!QueryOptions(new int[] { INTERNET_PER_CONN_FLAGS, INTERNET_PER_CONN_PROXY_SERVER, INTERNET_PER_CONN_PROXY_BYPASS,
                                          INTERNET_PER_CONN_AUTOCONFIG_URL, INTERNET_PER_CONN_AUTODISCOVERY_FLAGS, INTERNET_PER_CONN_AUTOCONFIG_RELOAD_DELAY_MINS,
                                          INTERNET_PER_CONN_AUTOCONFIG_LAST_DETECT_TIME, INTERNET_PER_CONN_AUTOCONFIG_LAST_DETECT_URL }, out values))
                return container;

            int flags = (int)values[0];
            // For example, flags 0x9 (direct plus auto-detect) give "0x9" here and "0x1" as the
            // WPAD flags, because the auto-detect bit is masked off.
            container.sProxyDetectionFlags = "0x" + flags.ToString("x", CultureInfo.InvariantCulture);
            container.sWpadDetectionFlags = "0x" + (flags & ~PROXY_TYPE_AUTO_DETECT).ToString("x", CultureInfo.InvariantCulture);
            // sSocksProxy receives the whole proxy server string, not a socks entry parsed out of
            // it.
            container.sSocksProxy = (string)values[1];
            container.sHostsThatBypass = (string)values[2];
            container.sScriptURL = (string)values[3];
            container.sDiscoveryFlags = "0x" + ((int)values[4]).ToString("x", CultureInfo.InvariantCulture);
            container.iReloadDelayMins = (int)values[5];
            long lastDetect = (long)values[6];
            // Zero means WinINET has recorded no detection, which gives an empty string. Otherwise
            // the FILETIME is shown as UTC in invariant format.
            container.sLastDetectTime = (lastDetect > 0) ? DateTime.FromFileTimeUtc(lastDetect).ToString(CultureInfo.InvariantCulture) : String.Empty;
            container.sAutoDetectedScriptURL = (string)values[7];
            container.sCacheEntryExpireTime = String.Empty;
            return container;
        }

        /// <summary>
        /// Queries the options given; each value comes back as an int, a string, or for the last
        /// detect time a FILETIME as long.
        /// </summary>
        private bool QueryOptions(int[] options, out object[] values)
        {
            // Each array slot gets the value of the option at the same index in options.
            values = new object[options.Length];
            INTERNET_PER_CONN_OPTION_LIST list = CreateList(options);
            try
            {
                // On input, this gives InternetQueryOptionW the size of the list struct.
                int size = Marshal.SizeOf(list);
                if (!InternetQueryOptionW(IntPtr.Zero, INTERNET_OPTION_PER_CONNECTION_OPTION, ref list, ref size))
                    return false;

                for (int i = 0; i < options.Length; i++)
                {
                    IntPtr value = ValuePointer(list, i);
                    // The option ID decides the type of each value: an int, a FILETIME read as a
                    // long, or a string pointer. A null string pointer becomes an empty string.
                    switch (options[i])
                    {
                        case INTERNET_PER_CONN_FLAGS:
                        case INTERNET_PER_CONN_AUTODISCOVERY_FLAGS:
                        case INTERNET_PER_CONN_AUTOCONFIG_RELOAD_DELAY_MINS:
                            values[i] = Marshal.ReadInt32(value);
                            break;
                        case INTERNET_PER_CONN_AUTOCONFIG_LAST_DETECT_TIME:
                            values[i] = Marshal.ReadInt64(value);
                            break;
                        default:
                            IntPtr str = Marshal.ReadIntPtr(value);
                            values[i] = (str == IntPtr.Zero) ? String.Empty : Marshal.PtrToStringUni(str);
                            // WinINET allocates the strings it returns with GlobalAlloc.
                            if (str != IntPtr.Zero)
                                Marshal.FreeHGlobal(str);
                            break;
                    }
                }
                return true;
            }
            finally
            {
                // Runs on success, on failure and on exceptions, so the list memory and the
                // connection name are always released.
                FreeList(list);
            }
        }

        /// <summary>
        /// Size of INTERNET_PER_CONN_OPTION: a DWORD and a union of DWORD, string and FILETIME,
        /// aligned to the pointer size.
        /// </summary>
        private static int OptionSize
        {
            // On 32-bit the union starts at offset 4, and its largest member is the 8-byte
            // FILETIME, which gives 12 bytes. On 64-bit the pointer member aligns the union to 8,
            // which gives 16 bytes.
            get { return (IntPtr.Size == 8) ? 16 : 12; }
        }

        private static IntPtr ValuePointer(INTERNET_PER_CONN_OPTION_LIST list, int index)
        {
            // Skips each element's dwOption and its padding. For example, index 2 on 64-bit is
            // pOptions + 2*16 + 8 = pOptions + 40.
            return new IntPtr(list.pOptions.ToInt64() + index * OptionSize + ((IntPtr.Size == 8) ? 8 : 4));
        }

        private INTERNET_PER_CONN_OPTION_LIST CreateList(int[] options)
        {
            INTERNET_PER_CONN_OPTION_LIST list = new INTERNET_PER_CONN_OPTION_LIST();
            list.dwSize = Marshal.SizeOf(list);
            // The connection name is copied to unmanaged memory. FreeList frees it when it is not
            // zero.
            list.pszConnection = (m_sConnectionName == null) ? IntPtr.Zero : Marshal.StringToHGlobalUni(m_sConnectionName);
            list.dwOptionCount = options.Length;
            list.pOptions = Marshal.AllocHGlobal(OptionSize * options.Length);
            for (int i = 0; i < options.Length; i++)
            {
                // dwOption sits at the start of each element.
                Marshal.WriteInt32(list.pOptions, i * OptionSize, options[i]);
                // Zeroing all 8 bytes clears every member of the union, including the full
                // FILETIME. The 8 bytes fit in the value region on both pointer sizes.
                Marshal.WriteInt64(ValuePointer(list, i), 0);
            }
            return list;
        }

        private static void FreeList(INTERNET_PER_CONN_OPTION_LIST list)
        {
            if (list.pszConnection != IntPtr.Zero)
                Marshal.FreeHGlobal(list.pszConnection);
            // Only memory allocated by CreateList is freed here. Strings pointed to from value
            // slots must be freed by the caller first.
            Marshal.FreeHGlobal(list.pOptions);
        }
    }
}
