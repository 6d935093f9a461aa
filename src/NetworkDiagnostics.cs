using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace IEDiagDLL
{
    /// <summary>
    /// The NetworkDiagnostics class runs the known-good site diagnostic for
    /// WU and IE testing. The NetworkDiagnostics class is a facade to the 
    /// subordinate network classes. The caller should create instances of 
    /// this class to run the network diagnostics.
    /// </summary>
    class NetworkDiagnostics
    {
        /// <summary>
        /// A null or empty value means no fixed proxy, and Fixed-mode tests then return null
        /// without running.
        /// </summary>
        string m_fixedProxy; //set in constructor
        /// <summary>
        /// Property returns the set proxy.
        /// </summary>
        public string FixedProxy {
            get { return m_fixedProxy; }
        }

        /// <summary>
        /// Constructor. Initializes the class instance.
        /// </summary>
         public NetworkDiagnostics()
         {
             // The registry is read only once here, so a proxy change made later is seen only by a
             // new instance.
             m_fixedProxy = GetFixedProxy();
         }

         /// <summary>
         /// Method returns the proxy server that is store in the registry.
         /// </summary>
         /// <returns>FixedProxy</returns>
         private String GetFixedProxy()
         {
             // Open the user-specific Registry key.
             RegistryKey keyCurrentUser = Registry.CurrentUser;

             // Open the Internet Settings sub-key.
             using (RegistryKey internetSettings = keyCurrentUser.OpenSubKey(
                 @"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
             {
                 // A missing sub-key makes the null key throw here, and a non-string value fails
                 // the cast. Both cases become null.
                 try
                 {
                     // Get proxy setting from registry.
                     return (string)internetSettings.GetValue("ProxyServer");
                 }
                 catch
                 {
                     return null;
                 }
             }
         }

        /// <summary>
        /// This method sends an ICMP echo request to a known-good site
        /// that serves Windows Updates (e.g. www.windowsupdate.com).
        /// </summary>
        /// <returns>PingReply</returns>
        public PingReply PingKnownGoodSite()
        {
            String destination = "www.windowsupdate.com";
            int timeout = 5000;
            Ping pingSender = new Ping();

            try
            {
                // Send returns a reply with a non-success status on timeout. Null means the
                // request could not be sent at all, for example when the name cannot be resolved.
                return pingSender.Send(destination, timeout);
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                pingSender.Dispose();
            }
        }

        /// <summary>
        /// This method sends an HTTP GET request to a
        /// known-good site that serves Windows Updates (e.g.
        /// www.windowsupdate.com).
        /// </summary>
        /// <returns>HttpWebResponse</returns>
        public HttpWebResponse SendHttpRequestToKnownGoodSite(NetworkProxyType proxy)
        {
            // Null here means the test was skipped, which callers cannot tell apart from a failed
            // request.
            if (proxy == NetworkProxyType.Fixed && (m_fixedProxy == null || m_fixedProxy == ""))
                return null;

            String destination = "http://www.windowsupdate.com/";
            int timeout = 10000;
            
            HttpWebRequest httpRequest = (HttpWebRequest)System.Net.WebRequest.Create(new Uri(destination));
            // The connection is not kept alive, so each test opens its own connection.
            httpRequest.KeepAlive = false;
            httpRequest.Timeout = timeout;

            // Check proxy setting
            if (proxy == NetworkProxyType.IE)
                httpRequest.Proxy = System.Net.WebRequest.GetSystemWebProxy();
            else if (proxy == NetworkProxyType.Fixed)
                httpRequest.Proxy = new WebProxy(m_fixedProxy);
            else
                httpRequest.Proxy = null;

            // GetResponse also throws on HTTP error statuses such as 404, so those return null as
            // well. The caller owns a returned response and must close it.
            try
            {
                return (HttpWebResponse) httpRequest.GetResponse();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// This method downloads the known-good site www.windowsupdate.com
        /// through WinINET with the requested proxy setting. It returns the
        /// download output without its first line, or null on failure.
        /// </summary>
        /// <returns>String</returns>
        public String DownloadKnownGoodSite(NetworkProxyType proxy)
        {
            if (proxy == NetworkProxyType.Fixed && (m_fixedProxy == null || m_fixedProxy == ""))
                return null;

            String response = "";
            String url = "http://www.windowsupdate.com";
            String proxyName;

            // Direct maps to the literal DIRECT, Fixed maps to the registry value, and every other
            // mode passes null to WinINETDownload.
            if (proxy == NetworkProxyType.Direct)
                proxyName = "DIRECT";
            else if (proxy == NetworkProxyType.Fixed)
                proxyName = m_fixedProxy;
            else 
                proxyName = null;

            try
            {
                 response = WinINETDownload.Download(url, proxyName);
            }
            catch (Exception)
            {
                return null;
            }

            // These prefixes mark a failure that is reported in the output text rather than as an
            // exception.
            const string INVALID_OPEN = "InternetOpen failed. Error: ";
            const string INVALID_DOWNLOAD = "InternetOpenURL failed. Error: ";

            //strip the status URL from the output
            int stripIndex = response.IndexOf("\n", StringComparison.OrdinalIgnoreCase)+1;
            String stripString = response.Substring(stripIndex);

            if (stripString.StartsWith(INVALID_OPEN, StringComparison.OrdinalIgnoreCase) ||
                stripString.StartsWith(INVALID_DOWNLOAD, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return stripString;
        }

        /// <summary>
        /// Method returns the results of running "show global" using netsh
        /// for TCP global properties (e.g. PMTU discovery).
        /// </summary>
        /// <returns>String - error text or result.</returns>
        public String GetTcpGlobalParameters()
        {
            // The full path from %windir% keeps a different netsh.exe on PATH from being run.
            string cmd = System.Environment.ExpandEnvironmentVariables("%windir%\\system32\\netsh.exe");
            string output = "";

            try
            {
                 Process process = GeneralUtils.LaunchProcess(cmd, "in tcp show global", 5000, out output);
                 if (process == null)
                 {
                     //netsh.exe not found
                     return "Netsh.exe not found.";
                 }
                 process.Dispose();
            }
            catch (Exception ex)
            {
                // Errors come back as text in the same return value as the output, so this method
                // does not throw from LaunchProcess.
                return "Exception while running \"netsh in tcp show global\":\n" + ex.Message;
            }

            //This is the netsh command output.
            return output;
        }

        /// <summary>
        /// Method returns the results of running "show config" using netsh
        /// for firewall configuration.
        /// </summary>
        /// <returns>String - error text or result.</returns>
        public String GetFirewallConfiguration()
        {
            string cmd = System.Environment.ExpandEnvironmentVariables("%windir%\\system32\\netsh.exe");
            string output = "";
            
            try
            {
                Process process = GeneralUtils.LaunchProcess(cmd, "firewall show config", 5000, out output);
                if (process == null)
                {
                    //netsh.exe not found
                    return "Netsh.exe not found.";
                }
                process.Dispose();
            }
            catch (Exception ex)
            {
                return "Exception while running \"netsh firewall show config\":\n" + ex.Message;
            }

            //This is the netsh command output.
            return output;
        }

        /// <summary>
        /// Method returns the results of running "winsock show catalog" using netsh.
        /// </summary>
        /// <returns>String - error text or result.</returns>
        public String GetWinsockCatalogAsText()
        {
            string cmd = System.Environment.ExpandEnvironmentVariables("%windir%\\system32\\netsh.exe");
            string output = "";
            
            try
            {
                Process process = GeneralUtils.LaunchProcess(cmd, "winsock show catalog", 5000, out output);
                if (process == null)
                {
                    //netsh.exe not found
                    return "Netsh.exe not found.";
                }
                process.Dispose();
            }
            catch (Exception ex)
            {
                return "Exception while running \"netsh winsock show catalog\":\n" + ex.Message;
            }

            //This is the netsh command output.
            return output;
        }

        /// <summary>
        /// Method returns the results of running "winsock show catalog" using netsh
        /// and then parsing the output for protocol service providers. Returns a list
        /// of WinsockProtocol objects.
        /// </summary>
        /// <returns>List&lt;WinsockProtocol&gt;</returns>
        public List<WinsockProtocol> GetWinsockCatalogAsProtocols()
        {
            return WinsockUtils.EnumerateWinsockCatalog();
        }
    }
}
