/*
 * Tests a direct download with no proxy and, if it works, switches every WinINET connectoid to use
 * no proxy. Optionally it runs only after one of the given ConnectionModifyingSequences has failed
 * earlier in the run. Here the "symptom" is inverted: CheckSymptomsBeforeActions returns true when
 * the direct download succeeds. After the user confirms, PerformActions backs up and deletes the
 * Connections registry values, reads the default and RAS connectoids, sets each one to no proxy
 * and writes them back. CheckSymptomsAfterActions then downloads with the current settings and
 * returns true if that fails.
 */
using System.Collections.Generic;

namespace IEDiagDLL
{
    /// <summary>
    /// ConnectionModifyingSequence derived class that tries to download one of the known-good sites through WinINET directly,
    /// without a proxy. If this works, it sets all connectoids to use no proxy in IE.
    /// </summary>
    internal class SetConnectionsToNoProxySequence : ConnectionModifyingSequence
    {
        /// <summary>
        /// Blank constructor. In this case, no failed sequences will be checked for prior to running the sequence.
        /// </summary>
        public SetConnectionsToNoProxySequence() : this(new ConnectionModifyingSequence[0])
        {
            // The empty array makes the base constructor leave the finder null, so
            // ShouldCheckForFailedSequences is false. This description replaces the one set by the
            // array constructor.
            this.m_description = "Checks if IE can download sites through WinINET directly, without a proxy.\n"
            + "If so, sets all WinINET connections to use no proxy.\n"
            + "The registry is modified in the process, but a backup is taken before any modification.";
        }

        /// <summary>
        /// The single-sequence-checker version of the constructor; pass in a ConnectionModifyingSequence-derived class to check if
        /// a sequence of that type failed before running this sequence.
        /// </summary>
        /// <param name="failedSequenceToCheckFor">The sequence whose failure, earlier in the run, makes this sequence apply.</param>
        public SetConnectionsToNoProxySequence(ConnectionModifyingSequence failedSequenceToCheckFor) : 
            this(new ConnectionModifyingSequence[] { failedSequenceToCheckFor })
        {
            // The chained constructor has already run, so this text overwrites its description.
            this.m_description = "Checks if the \"" + failedSequenceToCheckFor.Name + "\" sequence failed.\n"
            + "If so, checks if IE can download sites through WinINET directly, without a proxy.\n"
            + "If so, sets all WinINET connections to use no proxy.\n"
            + "The registry is modified in the process, but a backup is taken before any modification.";
        }

        public SetConnectionsToNoProxySequence(ConnectionModifyingSequence[] failedSequencesToCheckFor) :
            base(failedSequencesToCheckFor)
        {
            m_name = "Set Connections To No Proxy";
            m_confirmationMessage = "IEDiag has detected that you are able to connect to the internet directly, without a proxy.\n\n"
            + "Would you like IEDiag to configure Internet Explorer to use no proxy?";
            m_successMessage = "IEDiag has successfully configured Internet Explorer to use no proxy.";
            m_failureMessage = "IEDiag was unable to configure Internet Explorer to use no proxy.";
            // This must follow the three message assignments, because the setter throws if any of
            // them is null or empty.
            this.RequiresUserConfirmation = true;
            // The two chaining constructors overwrite this text; it only stays when the array
            // constructor is called directly.
            m_description = "Checks if any of the following sequences failed: "
            + GeneralUtils.ArrayAsString(failedSequencesToCheckFor) + ".\n"
            + "If so, checks if IE can download sites through WinINET directly, without a proxy.\n"
            + "If so, sets all WinINET connections to use no proxy.\n"
            + "The registry is modified in the process, but a backup is taken before any modification.";
        }

        protected override bool CheckSymptomsBeforeActions(
            NetworkProperties props,
            NetworkDiagnostics diags,
            List<NetworkSequence> failedSequences)
        {
            // determine whether to run this sequence in the first place
            if(ShouldCheckForFailedSequences)
            {
                AddToLog("Checking failedSequences for " + GeneralUtils.ArrayAsString(SequencesToCheckFor) + " ...");

                // Null comes back both when there is no match and when the match is not a
                // ConnectionModifyingSequence.
                ConnectionModifyingSequence firstFailed = CheckForFailedSequence(failedSequences);

                if(firstFailed == null)
                {
                    AddToLog("None found; we do not need to try no proxy.");
                    return false;
                }
                else
                {
                    AddToLog("Found " + firstFailed + "; we will try no proxy.");
                }
            }

            // use no proxy
            AddToLog("Attempting to do WinINET download directly, without a proxy...");
            // A null result means the download failed; any non-null string counts as success.
            string noProxyPassedTest = diags.DownloadKnownGoodSite(NetworkProxyType.None);

            // A failed direct download makes the sequence NotApplicable, not failed, because
            // switching to no proxy would not help.
            if(noProxyPassedTest == null)
            {
                AddToLog("Download failed; we should not use no proxy.");
                return false;
            }
            else
            {
                AddToLog("Download worked; we should set all WinINET connections to use no proxy.");
                return true;
            }
        }

        protected override bool CheckSymptomsAfterActions(
            NetworkProperties props,
            NetworkDiagnostics diags,
            List<NetworkSequence> failedSequences)
        {
            // use currently set proxy
            AddToLog("Attempting to do WinINET download through currently configured proxy...");
            // The IE proxy type uses the settings just written, so true here means the no-proxy
            // configuration still fails and Run returns Unsuccessful.
            string currentProxyPassedTest = diags.DownloadKnownGoodSite(NetworkProxyType.IE);

            if (currentProxyPassedTest == null)
            {
                AddToLog("Download failed; setting WinINET connections to use no proxy did not work.");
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
            // The backup must be taken before anything is deleted or rewritten, so that
            // RestoreRegistryValuesSequence can later restore the original values.
            BackupAndDeleteWinINETKeys(true);

            AddToLog("Gathering connectoid names and proxy settings...");
            // The list starts with the default connectoid, whose name is null, followed by one
            // entry for each RAS connection name.
            List<WinINETProxyInfo> connectoids = GetConnectoidProxyConfigurations();

            AddToLog("Setting each connectoid to use no proxy...");
            foreach (WinINETProxyInfo connectoid in connectoids)
            {
                // With None, the helper clears discovery flags, bypass list, script URL,
                // auto-detect and manual proxies. Only Fixed can make it return false, so ignoring
                // the result is harmless here.
                SetConnectoidProxyConfiguration(connectoid, NetworkProxyType.None, null);
            }

            AddToLog("Writing new values to the registry...");
            foreach (WinINETProxyInfo connectoid in connectoids)
            {
                // The previous loop only changed the objects in memory; WinINET receives the new
                // settings only through these calls.
                connectoid.SetToWinINET();
            }

            AddToLog("Successful.");
            return true;
        }
    }
}
