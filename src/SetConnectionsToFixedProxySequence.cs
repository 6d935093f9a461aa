using System;
using System.Collections.Generic;

namespace IEDiagDLL
{
    /// <summary>
    /// ConnectionModifyingSequence derived class that tries to download one of the known-good sites through WinINET using a
    /// fixed proxy. If this works, it sets all connectoids to use that fixed proxy in IE.
    /// </summary>
    internal class SetConnectionsToFixedProxySequence : ConnectionModifyingSequence
    {
        /// <summary>
        /// The proxy string to set each connectoid to (such as "http=proxy:80;https=proxy:80;ftp=proxy:80;socks=proxy:1080").
        /// Can be the empty string or contain the scheme proxy type only (such as "http=proxy:80").
        /// </summary>
        private string m_fixedProxy;

        /// <summary>
        /// Blank constructor. In this case, no failed sequences will be checked for prior to running the sequence.
        /// </summary>
        public SetConnectionsToFixedProxySequence() : this(new ConnectionModifyingSequence[0])
        {
            // Runs after the array constructor and replaces the description it built.
            this.m_description = "Checks if IE can download sites through WinINET with a fixed proxy.\n"
            + "If so, sets all WinINET connections to use the fixed proxy.\n"
            + "The registry is modified in the process, but a backup is taken before any modification.";
        }

        /// <summary>
        /// The single-sequence-checker version of the constructor; pass in a ConnectionModifyingSequence-derived class to check if
        /// a sequence of that type failed before running this sequence.
        /// </summary>
        /// <param name="failedSequenceToCheckFor">The sequence whose failure, earlier in the run, makes this sequence apply.</param>
        public SetConnectionsToFixedProxySequence(ConnectionModifyingSequence failedSequenceToCheckFor) : 
            this(new ConnectionModifyingSequence[] { failedSequenceToCheckFor })
        {
            this.m_description = "Checks if the \"" + failedSequenceToCheckFor.Name + "\" sequence failed.\n"
            + "If so, checks if IE can download sites through WinINET with a fixed proxy.\n"
            + "If so, sets all WinINET connections to use the fixed proxy.\n"
            + "The registry is modified in the process, but a backup is taken before any modification.";
        }

        public SetConnectionsToFixedProxySequence(ConnectionModifyingSequence[] failedSequencesToCheckFor) :
            base(failedSequencesToCheckFor)
        {
            m_name = "Set Connections To Fixed Proxy";
            m_confirmationMessage = "IEDiag has detected that you are able to connect to the internet through a fixed proxy.\n\n"
            + "Would you like IEDiag to configure Internet Explorer to use that fixed proxy?";
            m_successMessage = "IEDiag has successfully configured Internet Explorer to use a fixed proxy.";
            m_failureMessage = "IEDiag was unable to configure Internet Explorer to use a fixed proxy.";
            // Must follow the three message assignments, or the setter throws.
            this.RequiresUserConfirmation = true;
            m_description = "Checks if any of the following sequences failed: "
            + GeneralUtils.ArrayAsString(failedSequencesToCheckFor) + ".\n"
            + "If so, checks if IE can download sites through WinINET with a fixed proxy.\n"
            + "If so, sets all WinINET connections to use the fixed proxy.\n"
            + "The registry is modified in the process, but a backup is taken before any modification.";
        }

        protected override bool CheckSymptomsBeforeActions(
            NetworkProperties props,
            NetworkDiagnostics diags,
            List<NetworkSequence> failedSequences)
        {
            // Stored here so PerformActions writes the same proxy that this check tested.
            m_fixedProxy = diags.FixedProxy;
            if(m_fixedProxy == null || m_fixedProxy == "")
            {
                AddToLog("There is no fixed proxy to use.");
                // Throwing makes Run return Error rather than NotApplicable when no fixed proxy is
                // configured.
                throw new Exception(); // no fixed proxy to use, don't even try
            }
            else
            {
                AddToLog("The fixed proxy is \"" + m_fixedProxy + "\".");
            }

            // determine whether to run this sequence in the first place
            if(ShouldCheckForFailedSequences)
            {
                AddToLog("Checking failedSequences for " + GeneralUtils.ArrayAsString(SequencesToCheckFor) + " ...");

                ConnectionModifyingSequence firstFailed = CheckForFailedSequence(failedSequences);

                if(firstFailed == null)
                {
                    AddToLog("None found; we do not need to try the fixed proxy.");
                    return false;
                }
                else
                {
                    AddToLog("Found " + firstFailed + "; we will try the fixed proxy.");
                }
            }

            // use fixed proxy
            AddToLog("Attempting to do WinINET download through the fixed proxy...");
            // Unlike the other checks, success here is the symptom: a working fixed proxy is the
            // reason to act.
            string fixedProxyPassedTest = diags.DownloadKnownGoodSite(NetworkProxyType.Fixed);

            if(fixedProxyPassedTest == null)
            {
                AddToLog("Download failed; we should not use the fixed proxy.");
                return false;
            }
            else
            {
                AddToLog("Download worked; we should set all WinINET connections to use the fixed proxy.");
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
            // Re-tests through the settings now in place, which should be the fixed proxy just
            // written.
            string currentProxyPassedTest = diags.DownloadKnownGoodSite(NetworkProxyType.IE);

            if (currentProxyPassedTest == null)
            {
                AddToLog("Download failed; setting WinINET connections to use the fixed proxy did not work.");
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
            // The backup is taken before any change so a restore sequence can undo this one.
            BackupAndDeleteWinINETKeys(true);

            AddToLog("Gathering connectoid names and proxy settings...");
            List<WinINETProxyInfo> connectoids = GetConnectoidProxyConfigurations();

            AddToLog("Setting each connectoid to use the fixed proxy...");
            foreach (WinINETProxyInfo connectoid in connectoids)
            {
                // The check above guarantees the proxy string is non-empty, so this call does not
                // return false.
                SetConnectoidProxyConfiguration(connectoid, NetworkProxyType.Fixed, m_fixedProxy);
            }

            AddToLog("Writing new values to the registry...");
            foreach (WinINETProxyInfo connectoid in connectoids)
            {
                connectoid.SetToWinINET();
            }

            AddToLog("Successful.");
            return true;
        }
    }
}
