using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace IEDiagDLL
{
    /// <summary>
    /// The NetworkProperties class determines the host name,
    /// the IP addresses assigned to the computer, enumerates the network adapters,
    /// and returns some IP related system diagnostics. The NetworkProperties class
    /// is a facade to the subordinate network classes. The caller should create
    /// instances of this class to run the network diagnostics.
    /// </summary>
    class NetworkProperties
    {
        /// <summary>
        /// Property returns the host name of the local machine.
        /// </summary>
        public string HostName
        {
            // The name is looked up on every read and never cached.
            get { return Dns.GetHostName(); }
        }

        /// <summary>
        /// Property returns a list of IP addresses assigned to the computer.
        /// </summary>
        public List<IPAddress> IPAddresses
        {
            // Each read resolves the host name again through DNS, so the list can change between
            // reads. It can hold both IPv4 and IPv6 addresses, and a resolution failure surfaces
            // here as an exception.
            get { return new List<IPAddress>(Dns.GetHostAddresses(HostName)); }
        }

        /// <summary>
        /// Property returns a list of network adapters that are marked operational
        /// by NIC hardware.
        /// </summary>
        public List<NetworkInterface> OperationalAdapters
        {
            get
            {
                // Each read takes a fresh adapter snapshot, so an adapter that changes state
                // between reads of the two adapter properties can appear in both lists or in
                // neither.
                NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
                List<NetworkInterface> returnList = new List<NetworkInterface>();

                foreach (NetworkInterface adapter in adapters)
                {
                    if (adapter.OperationalStatus == OperationalStatus.Up)
                        returnList.Add(adapter);
                }
                return returnList;
            }
        }

        /// <summary>
        /// Property returns a list of network adapters that are marked non-operational
        /// by NIC hardware.
        /// </summary>
        public List<NetworkInterface> NonOperationalAdapters
        {
            get
            {
                NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
                List<NetworkInterface> returnList = new List<NetworkInterface>();

                foreach (NetworkInterface adapter in adapters)
                {
                    // Any status other than Up counts as non-operational, including Unknown,
                    // Testing and Dormant.
                    if (adapter.OperationalStatus != OperationalStatus.Up)
                        returnList.Add(adapter);
                }
                return returnList;
            }
        }

        /// <summary>
        /// Property returns the full IPConfig response for reporting.
        /// </summary>
        public String IPConfigText
        {
            get
            {
                string output = null;
                // The returned process is ignored and the text is whatever LaunchProcess assigns
                // to output. ipconfig is found by name, unlike netsh, which is run from a full
                // path.
                GeneralUtils.LaunchProcess("ipconfig", "/all", -1, out output);
                return output;
            }
        }

        /// <summary>
        /// Property returns the full IP routing table for reporting.
        /// </summary>
        public String RoutingTableText
        {
            get
            {
                string output = null;
                GeneralUtils.LaunchProcess("route", "print", -1, out output);
                return output;
            }
        }
    }
}
