/*
 * Gathers network, proxy and cache diagnostics into one XML document and runs network sequences
 * into a second one. The public Gather and RunDiagnostics methods each add their own section under
 * a shared NetworkData root, which EnsureDocumentElement creates on first use.
 * GatherDumpProxyInfoData follows a fixed chain: it reads the connection state, then the WinINET
 * settings, then the cached network GUIDs, then the WinHTTP settings and detection, and writes
 * them all in one pass. Analyze runs sequences in order and gives each one the sequences that
 * failed before it. The NetworkProperties and NetworkDiagnostics objects are made once and reused
 * by every call.
 */
using System;
using System.Xml;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Globalization;

namespace IEDiagDLL
{
    /// <summary>
    /// Utility class encapsulating certain networking functions useful 
    /// for troubleshooting IE. Users are meant to instantiate this class 
    /// and call one or more of its methods and retrieve the results as XML 
    /// via the DataAsXml property.
    /// </summary>
    internal class NetworkUtils
    {
        /// <summary>
        /// Success code from ReadGuidsForConnectedNetworks; GetWPADCacheInformation keeps the lists
        /// only when it sees this value.
        /// </summary>
        public const int ERROR_SUCCESS = 0;
        /// <summary>
        /// Code that ReadGuidsForConnectedNetworks returns for every failure: a null manager, a
        /// null enumerator or any exception.
        /// </summary>
        public const int ERROR_INTERNET_INTERNAL_ERROR = 12004;
        public const int ERROR_NO_MORE_ITEMS = 259;

        /// <summary>
        /// Flag bit tested against the state from InternetGetConnectedStateExW; for example a state
        /// of 0x12 gives 0x12 &amp; 0x2 = 2, so the connection counts as LAN.
        /// </summary>
        public const int INTERNET_CONNECTION_LAN = 0x2;

        /// <summary>
        /// Carries the current connection name and the connected networks' GUIDs and names into
        /// AddDumpProxyInfoToXml; the two lists stay null when the network read fails.
        /// </summary>
        public struct DumpProxyInfoContainer
        {
            public string sConnectionName;
            public System.Collections.Generic.List<Guid> gdNetworkGuids;
            public System.Collections.Generic.List<string> sNetworkNames;
        }

        #region Public Properties and Methods

        /// <summary>
        /// Returns XML describing all the data collected so far.
        /// </summary>
        public XmlDocument DataAsXml
        {
            // Stays an empty document until a Gather, RunDiagnostics or GatherDumpProxyInfoData
            // call loads the NetworkData root.
            get { return m_xmlData; }
        }

        public XmlDocument AnalysisAsXml
        {
            // Filled only by Analyze, which loads its NetworkAnalysis root.
            get { return m_xmlAnalysis; }
        }

        public NetworkUtils()
        {
            // These two objects are reused by every later call, so each gather and analysis reads
            // from the same instances.
            m_properties = new NetworkProperties();
            m_diagnostics = new NetworkDiagnostics();
            m_xmlData = new XmlDocument();
            m_xmlAnalysis = new XmlDocument();
        }

        /// <summary>
        /// Collects all data surfaced by the NetworkProperties class.
        /// </summary>
        public void GatherData()
        {
            // The root must exist first, because AddPropertiesToXml appends to DocumentElement and
            // would fail on an empty document.
            EnsureDocumentElement();
            AddPropertiesToXml();
        }

        /// <summary>
        /// Collects cache entry information into a list. This list is passed into
        /// the XML dump.
        /// </summary>
        public void GatherCacheEntryInfo()
        {
            EnsureDocumentElement();

            // Only obtain source URL's from host, cookie, and history
            // cache entry info
            WinINETCache cache = new WinINETCache();
            // Entries are gathered in this order, so the XML lists every entry from the first
            // container, then the second, then the third.
            string[] containerNames = new string[] {
                "ietld:", 
                "cookie:", 
                "visited:"
            };

            List<string> entryInfo = new List<string>();

            foreach (string containerName in containerNames)
            {
                // AddRange adds each container's results to the end of one list.
                entryInfo.AddRange(cache.GetCacheContainerEntries(containerName));
            }

            AddCacheEntryInfoToXml(entryInfo);
        }

        /// <summary>
        /// Low-level network diagnostics and support network sequences.
        /// </summary>
        public void RunDiagnostics()
        {
            EnsureDocumentElement();
            AddDiagnosticsToXml();
        }

        /// <summary>
        /// Guarantee that the XML document root has been loaded.
        /// </summary>
        private void EnsureDocumentElement()
        {
            // The root is loaded only once, so later calls keep the sections that earlier calls
            // added.
            if (m_xmlData.DocumentElement == null)
            {
                m_xmlData.LoadXml("<?xml version=\"1.0\" ?>\n<NetworkData></NetworkData>");
            }
        }
        
        /// <summary>
        /// Collects all data surfaced by the NetworkProperties class into m_xmlData.
        /// </summary>
        private void AddPropertiesToXml()
        {
            // GetElementsByTagName searches the whole document; a second GatherData call reuses
            // the first NetworkProperties element and appends a second copy of each child into it.
            XmlNodeList xmlDocumentElementChildList = m_xmlData.GetElementsByTagName("NetworkProperties");
            XmlNode networkPropertiesXml;

            if (xmlDocumentElementChildList.Count > 0)
            {
                networkPropertiesXml = xmlDocumentElementChildList[0];
            }
            else
            {
                networkPropertiesXml = m_xmlData.CreateElement("NetworkProperties");
                m_xmlData.DocumentElement.AppendChild(networkPropertiesXml);
            }

            GeneralUtils.AddNodeAndTextToXml(m_xmlData, networkPropertiesXml, "HostName", m_properties.HostName);

            // A property that comes back null is left out of the XML, with no empty element
            // written for it.
            if (m_properties.IPAddresses != null)
            {
                // The child elements are built fully and then the container is appended, so each
                // IP address becomes one IPAddress child.
                XmlElement IPAddressesXml = m_xmlData.CreateElement("IPAddresses");
                foreach (System.Net.IPAddress ip in m_properties.IPAddresses)
                {
                    GeneralUtils.AddNodeAndTextToXml(m_xmlData, IPAddressesXml, "IPAddress", ip.ToString());
                }
                networkPropertiesXml.AppendChild(IPAddressesXml);
            }

            if (m_properties.OperationalAdapters != null)
            {
                XmlElement operationalAdaptersXml = m_xmlData.CreateElement("OperationalAdapters");
                foreach (NetworkInterface iface in m_properties.OperationalAdapters)
                {
                    XmlElement ifaceXml = m_xmlData.CreateElement("Adapter");
                    ifaceXml.SetAttribute("Name", iface.Name);
                    ifaceXml.SetAttribute("Description", iface.Description);
                    GeneralUtils.AddNodeAndTextToXml(m_xmlData, ifaceXml, "Type", iface.NetworkInterfaceType.ToString());
                    GeneralUtils.AddNodeAndTextToXml(m_xmlData, ifaceXml, "Status", iface.OperationalStatus.ToString());
                    // NetworkInterface.Speed is in bits per second; the invariant culture keeps
                    // the number free of group separators.
                    GeneralUtils.AddNodeAndTextToXml(m_xmlData, ifaceXml, "Speed", iface.Speed.ToString(CultureInfo.InvariantCulture));
                    GeneralUtils.AddNodeAndTextToXml(m_xmlData, ifaceXml, "MacAddress", iface.GetPhysicalAddress().ToString());
                    IPInterfaceProperties ifaceProps = iface.GetIPProperties();
                    GeneralUtils.AddNodeAndTextToXml(m_xmlData, ifaceXml, "DnsSuffix", ifaceProps.DnsSuffix);
                    // Boolean.ToString writes "True" or "False".
                    GeneralUtils.AddNodeAndTextToXml(m_xmlData, ifaceXml, "DnsEnabled", ifaceProps.IsDnsEnabled.ToString());
                    GeneralUtils.AddNodeAndTextToXml(m_xmlData, ifaceXml, "DynamicDnsEnabled", ifaceProps.IsDynamicDnsEnabled.ToString());
                    operationalAdaptersXml.AppendChild(ifaceXml);
                }
                networkPropertiesXml.AppendChild(operationalAdaptersXml);
            }

            // Each text property is read once into a local, so the null check and the write use
            // the same value.
            string ipConfigText = m_properties.IPConfigText;

            if (ipConfigText != null)
            {
                GeneralUtils.AddNodeAndTextToXml(m_xmlData, networkPropertiesXml, "IPConfigAll", ipConfigText);
            }

            string routingTableText = m_properties.RoutingTableText;

            if (routingTableText != null)
            {
                GeneralUtils.AddNodeAndTextToXml(m_xmlData, networkPropertiesXml, "RoutingTable", routingTableText);
            }
        }


        /// <summary>
        /// Highest level of SWPAD diagnostics.  Adds an xml parent with all proxy info.
        /// </summary>
        private void AddDumpProxyInfoToXml(DumpProxyInfoContainer dpicontainer,
                                           WinINETProxyInfo.WinINETProxyInfoContainer wipicontainer,
                                           WinHTTPProxy.WinHTTPProxyInfoContainer whpicontainer)
        {
            EnsureDocumentElement();

            // Same find-or-create pattern as the other sections: a repeat call appends a second
            // set of proxy children into the existing SWPADInformation element.
            XmlNodeList xmlDocumentElementChildList = m_xmlData.GetElementsByTagName("SWPADInformation");
            XmlNode proxyXml;

            if (xmlDocumentElementChildList.Count > 0)
            {
                proxyXml = xmlDocumentElementChildList[0];
            }
            else
            {
                proxyXml = m_xmlData.CreateElement("SWPADInformation");
                m_xmlData.DocumentElement.AppendChild(proxyXml);
            }

            //  SWPAD Information start
            GeneralUtils.AddNodeAndTextToXml(m_xmlData, proxyXml, "CurrentConnection", dpicontainer.sConnectionName);
            // Sections are appended in this order: connection name, WinINET settings, cache GUIDs
            // and names, WinHTTP settings, then the three WPAD detections.
            XmlElement proxySettingsXml = m_xmlData.CreateElement("ProxySettingsDefaultConnection");
            GeneralUtils.AddNodeAndTextToXml(m_xmlData, proxySettingsXml, "AutoConfigUrl", wipicontainer.sScriptURL);
            GeneralUtils.AddNodeAndTextToXml(m_xmlData, proxySettingsXml, "AutodiscoveryFlags", wipicontainer.sDiscoveryFlags);
            GeneralUtils.AddNodeAndTextToXml(m_xmlData, proxySettingsXml, "ProxyDetectionFlags", wipicontainer.sProxyDetectionFlags);
            GeneralUtils.AddNodeAndTextToXml(m_xmlData, proxySettingsXml, "ProxyDetectionFlagsNoSWPAD", wipicontainer.sWpadDetectionFlags);
            GeneralUtils.AddNodeAndTextToXml(m_xmlData, proxySettingsXml, "ProxyBypassList", wipicontainer.sHostsThatBypass);
            GeneralUtils.AddNodeAndTextToXml(m_xmlData, proxySettingsXml, "ProxyServer", wipicontainer.sSocksProxy);
            GeneralUtils.AddNodeAndTextToXml(m_xmlData, proxySettingsXml, "SecondaryAutoconfigURL", string.Empty);  //  always empty here
            GeneralUtils.AddNodeAndTextToXml(m_xmlData, proxySettingsXml, "ReloadDelay", wipicontainer.iReloadDelayMins.ToString(CultureInfo.InvariantCulture));
            GeneralUtils.AddNodeAndTextToXml(m_xmlData, proxySettingsXml, "LastDetectTime", wipicontainer.sLastDetectTime);
            GeneralUtils.AddNodeAndTextToXml(m_xmlData, proxySettingsXml, "LastKnownGoodAutoconfigURL", wipicontainer.sAutoDetectedScriptURL);
            GeneralUtils.AddNodeAndTextToXml(m_xmlData, proxySettingsXml, "AutoproxyURLExpirationInformation", string.Empty);   //  always empty here
            GeneralUtils.AddNodeAndTextToXml(m_xmlData, proxySettingsXml, "CacheEntryExpires", wipicontainer.sCacheEntryExpireTime);
            proxyXml.AppendChild(proxySettingsXml);

            // This element is appended even when both lists are null, so a failed network read
            // shows as an empty SWPADCacheInformation.
            XmlElement SWPADCacheInformationXml = m_xmlData.CreateElement("SWPADCacheInformation");
            if (dpicontainer.gdNetworkGuids != null)
            {
                // GUIDs and names go in as two separate runs of elements, not pairs; the nth
                // NetworkGuids and the nth NetworkNames come from the same network.
                foreach (Guid g in dpicontainer.gdNetworkGuids)
                {
                    GeneralUtils.AddNodeAndTextToXml(m_xmlData, SWPADCacheInformationXml, "NetworkGuids", g.ToString());
                }
            }
            if (dpicontainer.sNetworkNames != null)
            {
                foreach (string n in dpicontainer.sNetworkNames)
                {
                    GeneralUtils.AddNodeAndTextToXml(m_xmlData, SWPADCacheInformationXml, "NetworkNames", n);
                }
            }
            proxyXml.AppendChild(SWPADCacheInformationXml);
            //  SWPAD info end

            //  WinHTTP start
            XmlElement winHttpXml = m_xmlData.CreateElement("WinHTTPSettings");
            // Boolean.ToString writes "True" or "False".
            GeneralUtils.AddNodeAndTextToXml(m_xmlData, winHttpXml, "fAutoDetect", whpicontainer.fAutoDetect.ToString());
            GeneralUtils.AddNodeAndTextToXml(m_xmlData, winHttpXml, "AutoConfigUrl", whpicontainer.sAutoConfigUrl);
            GeneralUtils.AddNodeAndTextToXml(m_xmlData, winHttpXml, "Proxy", whpicontainer.sProxy);
            GeneralUtils.AddNodeAndTextToXml(m_xmlData, winHttpXml, "ProxyBypass", whpicontainer.sProxyBypass);
            proxyXml.AppendChild(winHttpXml);

            XmlElement proxyDiagnosticsXml = m_xmlData.CreateElement("WpadDiagnostics");
            // One variable is reused for all three detection elements; each is appended to
            // WpadDiagnostics before the variable is pointed at the next.
            XmlElement httpProxyDiagnosticsXml = m_xmlData.CreateElement("DHCPDetection");
            AddHttpProxyInfo(httpProxyDiagnosticsXml, whpicontainer.dhcp);
            proxyDiagnosticsXml.AppendChild(httpProxyDiagnosticsXml);

            httpProxyDiagnosticsXml = m_xmlData.CreateElement("DNSDetection");
            AddHttpProxyInfo(httpProxyDiagnosticsXml, whpicontainer.dns);
            proxyDiagnosticsXml.AppendChild(httpProxyDiagnosticsXml);

            httpProxyDiagnosticsXml = m_xmlData.CreateElement("FullDetection");
            AddHttpProxyInfo(httpProxyDiagnosticsXml, whpicontainer.full);
            proxyDiagnosticsXml.AppendChild(httpProxyDiagnosticsXml);

            proxyXml.AppendChild(proxyDiagnosticsXml);
            //  WinHTTP end
        }

        /// <summary>
        /// Writes the five fields of one detection result under the given element; the two time
        /// fields go through plain ToString with no culture given.
        /// </summary>
        private void AddHttpProxyInfo(XmlElement xmle, WinHTTPProxy.DetectionContainer dc)
        {
            GeneralUtils.AddNodeAndTextToXml(m_xmlData, xmle, "DetectionTime", dc.sDetectionTime.ToString());
            GeneralUtils.AddNodeAndTextToXml(m_xmlData, xmle, "DetectedUrl", dc.sDetectedUrl);
            GeneralUtils.AddNodeAndTextToXml(m_xmlData, xmle, "GetProxyForUrlTime", dc.sGetProxyForUrlTime.ToString());
            GeneralUtils.AddNodeAndTextToXml(m_xmlData, xmle, "Proxy", dc.sProxy);
            GeneralUtils.AddNodeAndTextToXml(m_xmlData, xmle, "Bypass", dc.sBypass);
        }

        /// <summary>
        /// Highest level of SWPAD diagnostics
        /// </summary>
        public void GatherDumpProxyInfoData()
        {
            // GetCurrentConnection sets value through its out parameter on every path, so the zero
            // here is always overwritten.
            string sConnectionName = null;
            int value = 0;
            WinINETProxyInfo wpi;

            WinINETProxyInfo.WinINETProxyInfoContainer wipicontainer = new WinINETProxyInfo.WinINETProxyInfoContainer();
            WinHTTPProxy.WinHTTPProxyInfoContainer whpicontainer = new WinHTTPProxy.WinHTTPProxyInfoContainer();
            DumpProxyInfoContainer dpicontainer = new DumpProxyInfoContainer();

            //  Get SWPAD address
            sConnectionName = GetCurrentConnection(out value);
            // The container keeps the real connection name even for LAN, so the XML still shows it
            // while WinINET receives null.
            dpicontainer.sConnectionName = sConnectionName;
            // A LAN connection has no named connection settings, so WinINETProxyInfo is given null
            // instead of the name.
            if ((value & INTERNET_CONNECTION_LAN) != 0)
            {
                sConnectionName = null;
            }
            // If the state call failed, sConnectionName is already null and WinINETProxyInfo gets
            // null the same way.
            wpi = new WinINETProxyInfo(sConnectionName);

            //  Get Info
            wipicontainer = wpi.GetUsersProxySettings();

            //  Get cache information
            GetWPADCacheInformation(ref dpicontainer);

            // The WinHTTP read runs after the WinINET and cache reads; all three containers must
            // be filled before the single XML write.
            WinHTTPProxy winhttp;
            winhttp = new WinHTTPProxy();
            whpicontainer = winhttp.GetWinHttpProxySettingsAndDoWpadDiagnosis();


            // AddDumpProxyInfoToXml loads the root itself, so this public method needs no earlier
            // Gather call.
            AddDumpProxyInfoToXml(dpicontainer, wipicontainer, whpicontainer);
        }

        private string GetCurrentConnection(out int value)
        {
            // A new char array is zero-filled, so whatever the call writes is followed by NUL
            // padding up to 256 characters.
            char[] lpszConnectionName = new char[256];

            if (WinINETProxyInfo.InternetGetConnectedStateExW(out value, lpszConnectionName, lpszConnectionName.Length, 0))
            {
                // Trailing NULs are trimmed; a 5-character name comes back as 5 characters, not
                // 256.
                return new string(lpszConnectionName).TrimEnd(new char[] { '\0' });
            }
            else
            {
                // A failed call gives null, which GatherDumpProxyInfoData passes on as the WinINET
                // connection name.
                return null;
            }
        }

        /// <summary>
        /// Call our helper functions to get the NetworkGuids from cache placing them in the container.
        /// </summary>
        private void GetWPADCacheInformation(ref DumpProxyInfoContainer dpicontainer)
        {
            int result = ERROR_SUCCESS;
            List<Guid> gdNetworkGuids;
            List<string> sNetworkNames;

            result = ReadGuidsForConnectedNetworks(out gdNetworkGuids, out sNetworkNames);
            // On failure the container lists stay null and any partial lists are dropped, so the
            // XML shows no GUIDs instead of a partial set.
            if (result != ERROR_SUCCESS)
            {
                return;
            }
            dpicontainer.gdNetworkGuids = gdNetworkGuids;
            dpicontainer.sNetworkNames = sNetworkNames;
        }


        /// <summary>
        /// Read Guids (and names) of any connected networks.
        /// </summary>
        private int ReadGuidsForConnectedNetworks(out List<Guid> pNetworkGuids,
                                                  out List<string> pNetworkNames)
        {
            INetworkListManager pNetworkListManager = null;
            IEnumNetworks pEnumNetworks = null;
            int result = ERROR_SUCCESS;
            uint uiFetched = 0;

            // The out lists are made before any call that can fail, so they are never null on
            // return, even with an error code.
            pNetworkNames = new System.Collections.Generic.List<string>();
            pNetworkGuids = new System.Collections.Generic.List<Guid>();

            try
            {
                pNetworkListManager = (INetworkListManager)new NetworkListManager();
                if (pNetworkListManager == null)
                {
                    result = ERROR_INTERNET_INTERNAL_ERROR;
                    return result;
                }

                // Get a list of connected networks
                pEnumNetworks =
                      pNetworkListManager.GetNetworks(
                                            NLM_ENUM_NETWORK.NLM_ENUM_NETWORK_CONNECTED
                                            );
                if (pEnumNetworks == null)
                {
                    result = ERROR_INTERNET_INTERNAL_ERROR;
                    return result;
                }

                // The enumerator is read one network at a time until it reports a count other than
                // 1.
                INetwork pINetwork;

                // Loop through network objects
                do
                {
                    pINetwork = null;
                    // uiFetched is passed by ref and rewritten by Next; with no more networks it
                    // is not 1 and the loop ends.
                    pEnumNetworks.Next(1, out pINetwork, ref uiFetched);
                    if (uiFetched == 1)
                    {
                        // A GUID and its name are added together, which keeps the two lists the
                        // same length and in the same order.
                        pNetworkGuids.Add(pINetwork.GetNetworkId());
                        pNetworkNames.Add(pINetwork.GetName());

                    }

                } while (uiFetched == 1);
            }
            catch (Exception)
            {
                // Any COM or interop exception becomes the internal error code, so callers see one
                // failure value and no exception.
                result = ERROR_INTERNET_INTERNAL_ERROR;
                return result;
            }
            return result;
        }



        /// <summary>
        /// Adds a network sequence and its result to the Analysis XmlDocument.
        /// </summary>
        private void AddSequenceToXml(NetworkSequence sequence, NetworkSequence.Result result)
        {
            // Needs the NetworkAnalysis root already loaded, which Analyze does before its first
            // call here.
            XmlNodeList xmlDocumentElementChildList = m_xmlAnalysis.GetElementsByTagName("NetworkSequences");
            XmlNode networkSequencesXml;

            if (xmlDocumentElementChildList.Count > 0)
            {
                networkSequencesXml = xmlDocumentElementChildList[0];
            }
            else
            {
                networkSequencesXml = m_xmlAnalysis.CreateElement("NetworkSequences");
                m_xmlAnalysis.DocumentElement.AppendChild(networkSequencesXml);
            }

            XmlElement sequenceXml = m_xmlAnalysis.CreateElement("NetworkSequence");
            
            sequenceXml.SetAttribute("Name", sequence.Name);
            // The result enum's name is stored as text in the Result attribute.
            sequenceXml.SetAttribute("Result", result.ToString());

            GeneralUtils.AddNodeAndTextToXml(m_xmlAnalysis, sequenceXml, "Description", sequence.Description);
            // The log is written as CDATA, so its text keeps markup characters without escaping.
            GeneralUtils.AddNodeAndCDataToXml(m_xmlAnalysis, sequenceXml, "Log", sequence.Log);

            networkSequencesXml.AppendChild(sequenceXml);
        }

        /// <summary>
        /// Runs sequences and adds them to the network analysis XML.
        /// </summary>
        public void Analyze(List<NetworkSequence> sequences)
        {
            // The root is loaded once; later Analyze calls append more NetworkSequence elements to
            // the same NetworkSequences element.
            if (m_xmlAnalysis.DocumentElement == null)
            {
                m_xmlAnalysis.LoadXml("<?xml version=\"1.0\" ?>\n" +
                                    "<NetworkAnalysis></NetworkAnalysis>");
            }

            // Built new on each Analyze call, so failures from an earlier call are not passed to
            // sequences in a later one.
            List<NetworkSequence> failedSequences = new List<NetworkSequence>();

            foreach (NetworkSequence sequence in sequences)
            {
                // Each sequence sees only the failures of sequences run before it; with A, B, C
                // where A fails, B and C both get a list holding A.
                NetworkSequence.Result result = sequence.Run(m_properties, m_diagnostics, failedSequences);

                // The result is recorded before the list is updated, so a sequence is never in the
                // list it was given.
                AddSequenceToXml(sequence, result);

                // Only these two results count as failures; every other result leaves the sequence
                // out of the list.
                if (result == NetworkSequence.Result.Unuccessful || result == NetworkSequence.Result.Error)
                {
                    failedSequences.Add(sequence);
                }
            }
        }



        /// <summary>
        /// Adds cache entry info to xml
        /// </summary>
        private void AddCacheEntryInfoToXml(List<string> entryInfo)
        {
            // Find-or-create: repeat calls add more SourceURL children to the first
            // CacheEntryInformation element.
            XmlNodeList xmlDocumentElementChildList = 
                m_xmlData.GetElementsByTagName("CacheEntryInformation");

            XmlNode cacheEntryInfoXml;

            if (xmlDocumentElementChildList.Count > 0)
            {
                cacheEntryInfoXml = xmlDocumentElementChildList[0];
            }
            else
            {
                cacheEntryInfoXml = m_xmlData.CreateElement("CacheEntryInformation");
                m_xmlData.DocumentElement.AppendChild(cacheEntryInfoXml);
            }

            // An empty list still leaves an empty CacheEntryInformation element in place.
            foreach (string element in entryInfo)
            {
                GeneralUtils.AddNodeAndTextToXml(m_xmlData,
                                    cacheEntryInfoXml,
                                    "SourceURL",
                                    element);
            }
        }

        /// <summary>
        /// Adds network diagnostics to xml
        /// </summary>
        private void AddDiagnosticsToXml()
        {
            XmlNodeList xmlDocumentElementChildList =
                m_xmlData.GetElementsByTagName("NetworkDiagnostics");

            XmlNode networkDiagnosticsXml;

            if (xmlDocumentElementChildList.Count > 0)
            {
                networkDiagnosticsXml = xmlDocumentElementChildList[0];
            }
            else
            {
                networkDiagnosticsXml = m_xmlData.CreateElement("NetworkDiagnostics");
                m_xmlData.DocumentElement.AppendChild(networkDiagnosticsXml);
            }

            GeneralUtils.AddNodeAndTextToXml(m_xmlData, networkDiagnosticsXml, "FixedProxyServer", m_diagnostics.FixedProxy);

            NetworkProxyType[] winINETDownloadProxyTypes = new NetworkProxyType[] {
                NetworkProxyType.Default,
                NetworkProxyType.Fixed,
                NetworkProxyType.IE
            };

            // Three downloads run, one per proxy type, each producing its own WinInetDownload
            // element.
            foreach (NetworkProxyType proxyType in winINETDownloadProxyTypes)
            {
                string downloadText = m_diagnostics.DownloadKnownGoodSite(proxyType);

                XmlElement downloadResultXml;
                
                // A null download is written as a fixed failure message; otherwise the downloaded
                // text goes in as CDATA.
                if (downloadText == null)
                {
                    downloadResultXml = GeneralUtils.AddNodeAndTextToXml(m_xmlData, networkDiagnosticsXml, 
                                                            "WinInetDownload",
                                                            "WinINET download failed.");
                }
                else
                {
                    downloadResultXml = GeneralUtils.AddNodeAndCDataToXml(m_xmlData, networkDiagnosticsXml, 
                                                             "WinInetDownload",
                                                             downloadText);                    
                }

                // The attribute is set on whichever element was made, so each result records the
                // proxy type used.
                downloadResultXml.SetAttribute("Proxy", proxyType.ToString());
            }

            // The three text dumps are stored as CDATA so their raw output needs no escaping.
            GeneralUtils.AddNodeAndCDataToXml(m_xmlData,
                                 networkDiagnosticsXml,
                                 "TcpGlobalParameters",
                                 m_diagnostics.GetTcpGlobalParameters());

            GeneralUtils.AddNodeAndCDataToXml(m_xmlData,
                                 networkDiagnosticsXml,
                                 "FirewallConfiguration",
                                 m_diagnostics.GetFirewallConfiguration());

            GeneralUtils.AddNodeAndCDataToXml(m_xmlData,
                                 networkDiagnosticsXml,
                                 "WinsockCatalog",
                                 m_diagnostics.GetWinsockCatalogAsText());
        }
        #endregion

        #region Private Members

        /// <summary>
        /// Made once in the constructor and read by every gather and by each sequence run in
        /// Analyze.
        /// </summary>
        private NetworkProperties m_properties;
        private NetworkDiagnostics m_diagnostics;
        /// <summary>
        /// Holds the NetworkData root and every gathered section; returned through DataAsXml.
        /// </summary>
        private XmlDocument m_xmlData;
        /// <summary>
        /// Holds the NetworkAnalysis root and the sequence results; returned through AnalysisAsXml.
        /// </summary>
        private XmlDocument m_xmlAnalysis;

        #endregion
    }
}
