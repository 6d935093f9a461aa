using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace IEDiagDLL
{
    /// <summary>
    /// Sequence that resets the TCP/IP stack, and only when the Winsock reset sequence itself
    /// failed in the same run. It relies on ResetWinsockProtocolSequence being run and judged
    /// before it.
    /// </summary>
    class RestoreTcpIpStackSequence : NetworkSequence
    {
        #region Constructor
        /// <summary>
        /// Constructor. Sets strings appropriately.
        /// </summary>
        public RestoreTcpIpStackSequence()
        {
            m_name = "Reset TCP/IP Stack";
            m_description = "Checks if the \"Reset Winsock Protocol\" sequence failed.\n" +
                            "If so, executes \"netsh int ip reset [file]\" to reset the TCP/IP stack.";
            m_confirmationMessage = "IEDiag has detected a problem with the Internet Protocol (TCP/IP). This problem can often be fixed by restoring the TCP/IP stack to its original state.\n" +
                                    "\n" +
                                    "However, this procedure requires a system restart in order to fully take effect. In addition, some network applications (e.g. firewalls) may need to be reinstalled.\n" +
                                    "\n" +
                                    "Would you like IEDiag to restore the TCP/IP stack to its original state? You will have to restart your system and potentially reinstall some network applications.";
            m_successMessage = "IEDiag has successfully restored the TCP/IP stack to its original state.\n" +
                               "\n" +
                               "However, you will need to manually restart your computer in order for the changes to take effect. In addition, you may need to reinstall some network applications (e.g. firewalls).";
            m_failureMessage = "IEDiag was unable to restore the TCP/IP stack to its original state.";
            // Unlike the Winsock sequence, this one sets user confirmation explicitly in its
            // constructor.
            RequiresUserConfirmation = true;
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Checks if any of the failed sequences was "Reset Winsock Protocol".
        /// </summary>
        /// <param name="props">NetworkProperties object of the result run when the network failure was detected.</param>
        /// <param name="diags">NetworkDiagnostics object of the result run when the network failure was detected.</param>
        /// <param name="failedSequences">
        /// This parameter lists all sequences that were executed in the run when this NetworkFailure was detected, were not
        /// skipped because they were not relevant, and failed.
        /// </param>
        /// <returns>Returns true if a problem with the TCP/IP stack is found, otherwise false.</returns>
        protected override bool CheckSymptomsBeforeActions(NetworkProperties props, NetworkDiagnostics diags, List<NetworkSequence> failedSequences)
        {
            AddToLog("Checking failed sequences for \"Reset Winsock Protocol\"...");
            foreach (NetworkSequence seq in failedSequences)
            {
                // Only the presence of a failed Winsock reset matters. Its log and reason are not
                // inspected.
                if (seq is ResetWinsockProtocolSequence)
                {
                    AddToLog("Found one; we should restore the TCP/IP stack to its original state.");
                    return true;
                }
            }
            AddToLog("None found; we do not need to restore the TCP/IP stack to its original state.");
            return false;
        }

        /// <summary>
        /// Does nothing, because we are awaiting a system restart.
        /// </summary>
        protected override bool CheckSymptomsAfterActions(NetworkProperties props, NetworkDiagnostics diags, List<NetworkSequence> failedSequences)
        {
            AddToLog("We are awaiting a system restart; not performing any checks.");
            return false;
        }

        /// <summary>
        /// Runs "netsh int ip reset [file]", where [file] is a temporary log file.
        /// </summary>
        /// <returns>Returns true if the method executed sucessfully, otherwise false.</returns>
        protected override bool PerformActions()
        {
            // The fixed file name means a leftover file from an earlier run is deleted first. That
            // way the log read back below only contains this run's output.
            string tempLogFilePath = Environment.ExpandEnvironmentVariables("%TEMP%\\tcpiplog.txt");
            AddToLog("Temporary TCP/IP restore log will be saved to " + tempLogFilePath + "...");
            if (File.Exists(tempLogFilePath))
            {
                // This delete sits outside the try, so an I/O failure here escapes the method
                // instead of returning false.
                File.Delete(tempLogFilePath);
            }

            string netshLocation = Environment.ExpandEnvironmentVariables("%windir%\\system32\\netsh.exe");
            try 
            {
                AddToLog("Running \"netsh int ip reset <tempLogFile>\"...");
                string stdOut;
                // The path is quoted because %TEMP% can contain spaces.
                Process netsh = GeneralUtils.LaunchProcess(netshLocation, "int ip reset \"" + tempLogFilePath + "\"", 30000, out stdOut);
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
                }
                
                // Log output from the temporary log file.
                string tempLogFileText = GeneralUtils.ReadFile(tempLogFilePath);
                if (tempLogFileText != null && tempLogFileText != "")
                {
                    AddToLog();
                    AddToLog(GeneralUtils.InsertIndent("  ", tempLogFileText));
                }
                // A netsh still running at the timeout, or one that exits non-zero, has not reset
                // the stack.
                bool fReset = netsh.HasExited && netsh.ExitCode == 0;
                netsh.Dispose();
                if (!fReset)
                {
                    AddToLog("Netsh.exe did not reset the TCP/IP stack.");
                    return false;
                }
            }
            catch (Exception e)
            {
                AddToLog("An exception occured while running \"netsh int ip reset <tempLogFile>\":");
                AddToLog(e.ToString());
                return false;
            }
            AddToLog();
            AddToLog("Successful.");
            
            return true;
        }
        #endregion
    }
}
