using System.Collections.Generic;

namespace IEDiagDLL
{
    /// <summary>
    /// ConnectionModifyingSequence derived class that tries to download one of the known-good sites through WinINET using the
    /// settings currently configured through IE. If this fails, it sets all connectoids to use automatic proxy settings in IE.
    /// </summary>
    internal class SetConnectionsToAutoDetectSequence : ConnectionModifyingSequence
    {
        /// <summary>
        /// Blank constructor. In this case, no failed sequences will be checked for prior to running the sequence.
        /// </summary>
        public SetConnectionsToAutoDetectSequence() : this(new ConnectionModifyingSequence[0])
        {
            // Runs after the array constructor and replaces the description it built.
            this.m_description = "Checks if IE can download sites through WinINET with the currently configured proxy.\n"
            + "If not, sets all WinINET connections to automatically detect proxy settings.\n"
            + "The registry is modified in the process, but a backup is taken before any modification.";
        }

        /// <summary>
        /// The single-sequence-checker version of the constructor; pass in a ConnectionModifyingSequence-derived class to check if
        /// a sequence of that type failed before running this sequence.
        /// </summary>
        /// <param name="failedSequenceToCheckFor">The sequence whose failure, earlier in the run, makes this sequence apply.</param>
        public SetConnectionsToAutoDetectSequence(ConnectionModifyingSequence failedSequenceToCheckFor) : 
            this(new ConnectionModifyingSequence[] { failedSequenceToCheckFor })
        {
            this.m_description = "Checks if the \"" + failedSequenceToCheckFor.Name + "\" sequence failed.\n"
            + "If so, checks if IE can download sites through WinINET with the currently configured proxy.\n"
            + "If not, sets all WinINET connections to automatically detect proxy settings.\n"
            + "The registry is modified in the process, but a backup is taken before any modification.";
        }

        public SetConnectionsToAutoDetectSequence(ConnectionModifyingSequence[] failedSequencesToCheckFor) : 
            base (failedSequencesToCheckFor)
        {
            m_name = "Set Connections To Auto-Detect";
            m_confirmationMessage = "IEDiag has detected a problem with the current proxy settings in Internet Explorer. "
            + "This problem can often be fixed by configuring Internet Explorer to automatically detect proxy settings.\n\n"
            + "Would you like IEDiag to try to configure Internet Explorer to automatically detect proxy settings?";
            m_successMessage = "IEDiag has successfully configured Internet Explorer to automatically detect proxy settings.";
            m_failureMessage = "IEDiag was unable to configure Internet Explorer to automatically detect proxy settings.";
            // Must come after the three messages above are assigned, or the setter throws.
            this.RequiresUserConfirmation = true;
            m_description = "Checks if any of the following sequences failed: " 
            + GeneralUtils.ArrayAsString(failedSequencesToCheckFor) + ".\n"
            + "If so, checks if IE can download sites through WinINET with the currently configured proxy.\n"
            + "If not, sets all WinINET connections to automatically detect proxy settings.\n"
            + "The registry is modified in the process, but a backup is taken before any modification.";
        }

        protected override bool CheckSymptomsBeforeActions(
            NetworkProperties props,
            NetworkDiagnostics diags,
            List<NetworkSequence> failedSequences)
        {
            if (ShouldCheckForFailedSequences)
            {
                AddToLog("Checking failedSequences for " + GeneralUtils.ArrayAsString(SequencesToCheckFor) + " ...");

                ConnectionModifyingSequence firstFailed = CheckForFailedSequence(failedSequences);

                // Only applies when the constructor was given sequences to look for. With none,
                // the download test below always runs.
                if (firstFailed == null)
                {
                    AddToLog("None found; we do not need to try the currently configured proxy.");
                    return false;
                }
                else
                {
                    AddToLog("Found " + firstFailed + "; we will try the currently configured proxy.");
                }
            }

            // use currently set proxy
            return (TryDownloadThroughCurrentProxy(diags));
        }

        protected override bool CheckSymptomsAfterActions(
            NetworkProperties props,
            NetworkDiagnostics diags,
            List<NetworkSequence> failedSequences)
        {
            return (TryDownloadThroughCurrentProxy(diags));
        }

        /// <summary>
        /// Checks for success by trying to download through the current proxy sets in IE.
        /// </summary>
        /// <returns>True if the download failed (symptoms present), false if it worked.</returns>
        private bool TryDownloadThroughCurrentProxy(NetworkDiagnostics diags)
        {
            AddToLog("Attempting to do WinINET download through currently configured proxy...");

            // A null result is taken as a failed download; any other string, even an empty one,
            // counts as success.
            string downloadResults = diags.DownloadKnownGoodSite(NetworkProxyType.IE);

            if(downloadResults == null)
            {
                AddToLog("Download failed; we need to set all WinINET connections to automatically detect proxy settings.");
                return true;
            }
            else
            {
                AddToLog("Download worked; the current proxy settings are fine.");
                return false;
            }
        }

        protected override bool PerformActions()
        {
            AddToLog("Backing up and deleting WinINET registry keys...");
            // Backing up first gives a restore sequence something to put back if this sequence
            // fails after this point.
            BackupAndDeleteWinINETKeys(true);

            AddToLog("Gathering connectoid names and proxy settings...");
            List<WinINETProxyInfo> connectoids = GetConnectoidProxyConfigurations();

            AddToLog("Setting each connectoid to automatically detect proxy settings...");
            foreach (WinINETProxyInfo connectoid in connectoids)
            {
                // The result is ignored; for the IE type it is always true.
                SetConnectoidProxyConfiguration(connectoid, NetworkProxyType.IE, null);
            }

            AddToLog("Writing new values to the registry...");
            // Every connection is configured before any is written, so an exception in the first
            // loop leaves the registry with the WinINET keys deleted but no new values.
            foreach (WinINETProxyInfo connectoid in connectoids)
            {
                connectoid.SetToWinINET();
            }

            AddToLog("Successful.");
            return true;
        }
    }
}
