using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace IEDiagDLL
{
    /// <summary>
    /// Sequence that resets the Winsock catalog when a failed "IPConfig Renew" run logged a Winsock
    /// error, or when the enumerated catalog looks incomplete. Its effect needs a restart, so
    /// nothing is re-checked afterwards.
    /// </summary>
    class ResetWinsockProtocolSequence : NetworkSequence
    {
        #region Constructor
        /// <summary>
        /// Constructor. Sets strings appropriately.
        /// </summary>
        public ResetWinsockProtocolSequence()
        {
            m_name = "Reset Winsock Protocol";
            m_description = "Checks if either the \"IPConfig Renew\" sequence failed with certain error messages,\n" +
                            "or if the enumerated Winsock catalog is missing certain sections.\n" +
                            "In either case, executes \"netsh winsock reset\" to reset the Winsock protocol.\n" +
                            "To fully take effect, this sequence requires a restart.";
            m_confirmationMessage = "IEDiag has detected that the current Winsock settings could be corrupted or damaged. This problem can often be fixed by resetting the Winsock protocol.\n" +
                                    "\n" +
                                    "However, this procedure requires a system restart in order to fully take effect. In addition, some network applications (e.g. firewalls) may need to be reinstalled.\n" +
                                    "\n" +
                                    "Would you like IEDiag to reset the Winsock protocol? You will have to restart your system and potentially reinstall some network applications.";
            m_successMessage = "IEDiag has successfully reset the Winsock protocol.\n" +
                               "\n" +
                               "However, you will need to manually restart your computer in order for the changes to take effect. In addition, you may need to reinstall some network applications (e.g. firewalls).";
            m_failureMessage = "IEDiag was unable to reset the Winsock protocol.";
        }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Checks if any of the failed sequences were "IPConfig Renew"
        /// where the log had any "winsock" error messages. It also enumerates
        /// the Winsock Catalog, and checks that there are at least 10 sections, 
        /// and the MSAFD and RSVP sections are present.
        /// </summary>
        /// <param name="props">NetworkProperties object of the result run when the network failure was detected.</param>
        /// <param name="diags">NetworkDiagnostics object of the result run when the network failure was detected.</param>
        /// <param name="failedSequences">
        /// This parameter lists all sequences that were executed in the run when this NetworkFailure was detected, were not
        /// skipped because they were not relevant, and failed.
        /// </param>
        /// <returns>Returns true if a problem with the Winsock protocol was found, otherwise false.</returns>
        protected override bool CheckSymptomsBeforeActions(NetworkProperties props, NetworkDiagnostics diags, List<NetworkSequence> failedSequences)
        {
            // The earlier failed sequences are checked first, so a matching IPConfig Renew log
            // triggers a reset without enumerating the catalog at all.
            AddToLog("Checking failed sequences for \"IPConfig Renew\"...");
            foreach (NetworkSequence seq in failedSequences)
            {
                if (seq is IPConfigRenewSequence)
                {
                    AddToLog("Found one. Checking its log for any Winsock error messages...");
                    // Only the first IPConfig Renew whose log matches is needed. A non-matching
                    // one is skipped and the scan goes on to the next.
                    if (ContainsWinsockErrorMessage(seq.Log))
                    {
                        AddToLog("Winsock error message found; we should reset the Winsock protocol.");
                        return true;
                    }
                    else
                    {
                        AddToLog("No Winsock error messages found; ignoring this one...");
                    }
                }
            }
            AddToLog("None found.");

            AddToLog();
            AddToLog("Enumerating the Winsock catalog...");
            // This is reached only when no failed IPConfig Renew log pointed at Winsock. An empty
            // failedSequences list comes straight here.
            List<WinsockProtocol> winsockProtocols = diags.GetWinsockCatalogAsProtocols();
            
            AddToLog("Checking for at least 10 sections...");
            // Fewer than 10 catalog entries is taken as a damaged catalog, without looking at
            // which entries are there. For example, 8 entries returns true at once.
            if (winsockProtocols.Count < 10)
            {
                AddToLog("Only " + winsockProtocols.Count + " sections found; we should reset the Winsock protocol.");
                return true;
            }
            AddToLog(winsockProtocols.Count + " sections found.");

            AddToLog("Checking for required MSAFD and RSVP sections...");
            // There is one flag per entry of winsockRequiredSections, matched by index. The two
            // arrays must keep the same order and length.
            bool[] requiredFound = new bool[winsockRequiredSections.Length];
            for (int i = 0; i < requiredFound.Length; i++)
            {
                requiredFound[i] = false;
            }
            foreach (WinsockProtocol winsockProtocol in winsockProtocols)
            {
                for (int i = 0; i < winsockRequiredSections.Length; i++)
                {
                    // This is a case-insensitive prefix match. A protocol name with extra text
                    // after the required name, such as a trailing suffix, still counts as present.
                    // Duplicate entries only set the same flag again.
                    if (winsockProtocol.Name.StartsWith(winsockRequiredSections[i], StringComparison.OrdinalIgnoreCase))
                    {
                        requiredFound[i] = true;
                    }
                }
            }
            // The first missing section, in array order, is the one that gets logged. Any single
            // miss is enough to ask for a reset.
            for (int i = 0; i < requiredFound.Length; i++)
            {
                if (!requiredFound[i])
                {
                    AddToLog(winsockRequiredSections[i] + " not found; we should reset the Winsock protocol.");
                    return true;
                }
            }
            AddToLog("All required sections found; we do not need to reset the Winsock protocol.");

            return false;
        }

        /// <summary>
        /// Does nothing, because we are awaiting a system restart.
        /// </summary>
        protected override bool CheckSymptomsAfterActions(NetworkProperties props, NetworkDiagnostics diags, List<NetworkSequence> failedSequences)
        {
            AddToLog("We are awaiting a system restart; not performing any checks.");
            // Returning false here means no symptom is reported after the reset, since the change
            // only takes effect after a restart.
            return false;
        }

        /// <summary>
        /// Runs "netsh winsock reset".
        /// </summary>
        /// <returns>Returns true if the method executed sucessfully, otherwise false.</returns>
        protected override bool PerformActions()
        {
            // netsh is resolved under %windir%\system32 rather than through PATH.
            string netshLocation = Environment.ExpandEnvironmentVariables("%windir%\\system32\\netsh.exe");
            try
            {
                AddToLog("Running \"netsh winsock reset\"...");
                string stdOut;
                // The process is given 30000 ms (30 s). A null return is treated as netsh not
                // being present, and counts as failure.
                Process netsh = GeneralUtils.LaunchProcess(netshLocation, "winsock reset", 30000, out stdOut);
                if (netsh == null)
                {
                    AddToLog("Netsh.exe not found on this computer.");
                    return false;
                }
                // Log output from netsh.
                if (stdOut != null && stdOut != "")
                {
                    AddToLog();
                    AddToLog(GeneralUtils.InsertIndent("  ", stdOut));
                    AddToLog();
                }
                // A netsh still running at the timeout, or one that exits non-zero, has not reset
                // the catalog.
                bool fReset = netsh.HasExited && netsh.ExitCode == 0;
                netsh.Dispose();
                if (!fReset)
                {
                    AddToLog("Netsh.exe did not reset the Winsock protocol.");
                    return false;
                }

            }
            catch (Exception e)
            {
                AddToLog("An exception occured while running \"netsh winsock reset\":");
                AddToLog(e.ToString());
                return false;
            }
            AddToLog("Successful.");

            return true;
        }
        /// <summary>
        /// Checks if the log contains a Winsock error message listed in winsockErrorMessages.
        /// </summary>
        /// <param name="log">The log to check.</param>
        /// <returns>Returns true if the log contains a Winsock error message, otherwise false.</returns>
        private bool ContainsWinsockErrorMessage(string log)
        {
            foreach (string s in winsockErrorMessages)
            {
                // This is an ordinal substring test that ignores case, as the system writes the
                // messages with a capital letter. A null log would throw here.
                if (log.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region Constants

        /// <summary>
        /// These are substrings searched for in a failed IPConfig Renew log. Any one match is
        /// enough.
        /// </summary>
        private static string[] winsockErrorMessages =
            { "An operation was attempted on something that is not a socket",
              "the requested service provider could not be loaded or initialized",
              "The operation failed since no adapter is in the state permissible for this operation",
              "The attempted operation is not supported for the type of object referenced" };
        /// <summary>
        /// These are name prefixes that must each appear at least once among the enumerated catalog
        /// entries.
        /// </summary>
        private static string[] winsockRequiredSections =
            { "MSAFD Tcpip [TCP/IP]",
              "MSAFD Tcpip [UDP/IP]",
              "RSVP TCP Service Provider",
              "RSVP UDP Service Provider" };

        #endregion

    }
}
