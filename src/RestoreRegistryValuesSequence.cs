/*
 * Undoes the registry changes made by an earlier RegistryModifyingSequence that failed during the
 * run. The constructors give the watched sequences to a FailedSequenceFinder.
 * CheckSymptomsBeforeActions asks the finder for a match in failedSequences and keeps it only if
 * it actually backed up values, and PerformActions writes those values back.
 * RequiresUserConfirmation is never set, so Run performs the actions without prompting.
 */
using System.Collections.Generic;

namespace IEDiagDLL
{
    /// <summary>
    /// Concrete derived class of NetworkSequence that, when run, checks if another instance of RegistryModifyingSequence
    /// has run before it. If so, load the RegistryModifyingSequence's reg key backup and attempt to restore any modified
    /// values in one or more registry keys.
    /// </summary>
    internal class RestoreRegistryValuesSequence : NetworkSequence
    {
        /// <summary>
        /// Class that (when called) checks if any instances of a certain RegistryModifyingSequence showed up in the
        /// sequences performed so far.
        /// </summary>
        private FailedSequenceFinder m_failedSequenceFinder;
        private RegistryModifyingSequence m_failedSequence;

        /// <summary>
        /// The array constructor runs first; this description then replaces the one it set. The
        /// sequence is formatted through ToString, which puts its name in quotes.
        /// </summary>
        public RestoreRegistryValuesSequence(RegistryModifyingSequence sequenceToCheckFor) : 
           this(new RegistryModifyingSequence[] { sequenceToCheckFor })
        {
            m_description = "Checks if the " + sequenceToCheckFor + " sequence failed.\n"
            + "If so, reads the first failed sequence's registry backup and restores any modified registry keys back to their original state.";
        }

        public RestoreRegistryValuesSequence(RegistryModifyingSequence[] sequencesToCheckFor)
        {
            m_name = "Restore Registry Values";
            m_description = "Checks if any of the following sequences failed: " + GeneralUtils.ArrayAsString(sequencesToCheckFor) + ".\n"
            + "If so, reads the first failed sequence's registry backup and restores any modified registry keys back to their original state.";
            m_failedSequenceFinder = new FailedSequenceFinder(sequencesToCheckFor);
            m_failedSequence = null;
        }

        protected override bool CheckSymptomsBeforeActions(
            NetworkProperties props,
            NetworkDiagnostics diags,
            List<NetworkSequence> failedSequences)
        {
            AddToLog("Checking failedSequences for " + GeneralUtils.ArrayAsString(m_failedSequenceFinder.SequencesToCheckFor) + " ...");

            NetworkSequence firstFailed = m_failedSequenceFinder.CheckForFailedSequence(failedSequences);

            // The is test is false for null, so finding no match falls through to the "None found"
            // message below.
            if(firstFailed is RegistryModifyingSequence)
            {
                m_failedSequence = (RegistryModifyingSequence)firstFailed;
                // RegKeysModified is true only when the backup list is non-empty. A match with
                // nothing backed up logs both its own message and "None found" before returning
                // false.
                if(!m_failedSequence.RegKeysModified)
                {
                    AddToLog("Found \"" + m_failedSequence.Name + "\", but it never modified the registry, so ignoring it...");
                    m_failedSequence = null;
                }
                else
                {
                    AddToLog("Found \"" + m_failedSequence.Name + "\"; we need to restore its registry values.");
                    return true;
                }
            }

            AddToLog("None found; we do not need to restore any registry values.");
            return false;
        }

        protected override bool CheckSymptomsAfterActions(
            NetworkProperties props,
            NetworkDiagnostics diags,
            List<NetworkSequence> failedSequences)
        {
            AddToLog("We have already successfully restored the connections' registry values.");
            // Always false, so the outcome of Run depends only on whether PerformActions
            // succeeded.
            return false;
        }

        protected override bool PerformActions()
        {
            AddToLog("Reading sequence's reg key backup and restoring values...");
            // RestoreRegistryKeys keeps going after a failure and returns false if any value was
            // null or threw. Returning false makes Run report Error.
            bool success = m_failedSequence.RestoreRegistryKeys(true);

            if (!success)
            {
                AddToLog("As many keys as possible were restored, but there were some errors.");
                return false;
            }

            AddToLog("Successful.");
            return true;
        }
    }
}
