/*
 * Checks whether the computer has a usable IPv4 address and, if not, runs ipconfig /renew to
 * obtain one. Run in NetworkSequence calls CheckSymptomsBeforeActions first, where true means no
 * usable address was found; after the user confirms, PerformActions launches ipconfig.exe, and
 * CheckSymptomsAfterActions repeats the same address scan with the same props to decide between
 * Successful and Unsuccessful. Exceptions from any step are logged, and Run turns them into Error.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Diagnostics;

namespace IEDiagDLL
{
    /// <summary>
    /// NetworkSequence derived class that checks if a proper IP address is assigned to each IPv4 adapter, and
    /// performs "ipconfig /renew" if not.
    /// </summary>
    internal class IPConfigRenewSequence : NetworkSequence
    {
        public IPConfigRenewSequence()
        {
            m_name = "IPConfig Renew";
            m_description = "Checks if a proper IP address is assigned to this computer.\n"
            + "If not, runs \"ipconfig /renew\" to assign one.";

            m_confirmationMessage = "IEDiag has detected that no IP address is assigned to your computer.\nWould you like IEDiag to try to assign one?";
            m_successMessage = "IEDiag has successfully assigned a new IP address to your computer.";
            m_failureMessage = "IEDiag was unable to assign a new IP address to your computer.";
            // The setter throws unless the confirmation, success and failure messages are all
            // non-empty, so this assignment has to come after the three lines above.
            this.RequiresUserConfirmation = true;
        }

        protected override bool CheckSymptomsBeforeActions(
            NetworkProperties props,
            NetworkDiagnostics diags,
            List<NetworkSequence> failedSequences)
        {
            // scan the IPv4 addresses assigned to each IPv4 adapter, looking for something other
            // than the any, broadcast, loopback or none addresses.
            AddToLog("Checking for IPv4 adapters...");
            AddToLog();

            // Having no operational adapters at all counts as a symptom, so the scan below only
            // runs when at least one adapter exists.
            if (props.OperationalAdapters.Count == 0)
            {
                AddToLog("No operational adapters found; we should perform \"ipconfig /renew\".");
                return true;
            }

            bool foundIPv4Adapter = false;
            bool foundProperIPv4Address = false;
            UnicastIPAddressInformationCollection addresses;
            // Adapters without IPv4 properties are skipped. The loop stops at the first adapter
            // that has a usable address, so later adapters are never logged.
            foreach (NetworkInterface card in props.OperationalAdapters)
            {
                if (card.GetIPProperties().GetIPv4Properties() != null)
                {
                    foundIPv4Adapter = true;
                    AddToLog(card.Name + " is an IPv4 adapter, checking for a proper IPv4 address...");

                    // The adapter's own addresses are tested, so a static address counts as well
                    // as one that a DHCP server assigned.
                    addresses = card.GetIPProperties().UnicastAddresses;
                    foreach (UnicastIPAddressInformation unicastAddress in addresses)
                    {
                        IPAddress address = unicastAddress.Address;
                        if (address.AddressFamily == AddressFamily.InterNetwork
                            && !address.Equals(IPAddress.Any)
                            && !address.Equals(IPAddress.Broadcast)
                            && !address.Equals(IPAddress.Loopback)
                            && !address.Equals(IPAddress.None))
                        {
                            AddToLog(address.ToString() + " is a proper IPv4 address.");
                            AddToLog();
                            foundProperIPv4Address = true;
                            // This break only leaves the address loop; the check below leaves the
                            // adapter loop as well.
                            break;
                        }
                    }
                    if(foundProperIPv4Address)
                    {
                        break;
                    }
                    else
                    {
                        AddToLog("None found.");
                        AddToLog();
                    }
                }
            }
            // Order matters here: a missing IPv4 adapter is reported before a missing address,
            // because foundProperIPv4Address can only be true when an IPv4 adapter was seen.
            if(!foundIPv4Adapter)
            {
                AddToLog("No IPv4 adapters found; we should perform \"ipconfig /renew\".");
                return true;
            }
            if(!foundProperIPv4Address)
            {
                AddToLog("No proper IPv4 address found; we should perform \"ipconfig /renew\".");
                return true;
            }

            AddToLog("Proper IPv4 address found; we do not need to perform \"ipconfig /renew\".");
            return false;
        }

        protected override bool CheckSymptomsAfterActions(
            NetworkProperties props,
            NetworkDiagnostics diags,
            List<NetworkSequence> failedSequences)
        {
            // The same scan is used for the after-check, so true here means renewing still left no
            // usable address, and Run returns Unsuccessful.
            return CheckSymptomsBeforeActions(props, diags, failedSequences);
        }

        protected override bool PerformActions()
        {
            // Despite its name, windowsDir holds the full path to ipconfig.exe after %windir% has
            // been expanded.
            string windowsDir = Environment.ExpandEnvironmentVariables("%windir%\\system32\\ipconfig.exe");
            try
            {
                AddToLog("Running \"ipconfig /renew\"...");
                string output;
                Process p = GeneralUtils.LaunchProcess(windowsDir, "/renew", 30000, out output);

                // A null process is treated as ipconfig.exe being absent, and returning false
                // makes Run report Error.
                if(p == null)
                {
                    AddToLog("Ipconfig.exe not found on this computer.");
                    return false;
                }
                p.Dispose();

                // AddToLog indents by two spaces itself, so the ipconfig output ends up indented
                // twice under the "Running" line.
                if(output != null && output != "")
                {
                    AddToLog();
                    AddToLog(GeneralUtils.InsertIndent("  ", output));
                    AddToLog();
                }
            }
            catch (Exception ex)
            {
                AddToLog("An exception occured while running \"ipconfig /renew\":");
                AddToLog(ex.ToString());
                return false;
            }

            AddToLog("Successful.");
            return true;
        }
    }
}
