using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace IEDiagDLL
{
    /// <summary>
    /// If a sequence modifies registry keys, it should automatically back up the registry keys before deleting any.
    /// This class provides functions for managing the state of registry keys during a sequence.
    /// </summary>
    internal abstract class RegistryModifyingSequence : NetworkSequence
    {
        /// <summary>
        /// A collection of registry key names and values, used as a backup if they need to be restored.
        /// </summary>
        private List<RegValueDetails> m_regKeyBackup;

        /// <summary>
        /// Gives info about whether the sequence actually backed up (and so modified) any registry values.
        /// </summary>
        internal bool RegKeysModified
        {
            // The backup list is created in the constructor, so the null test only matters if a
            // derived class clears it. An empty backup counts as unmodified.
            get { return m_regKeyBackup != null && m_regKeyBackup.Count > 0; }
        }

        /// <summary>
        /// A copy of the collection of registry key names and values, used to restore the registry if it needs to be restored.
        /// </summary>
        internal List<RegValueDetails> RegKeyBackup
        {
            get
            {
                if (m_regKeyBackup == null)
                {
                    return null;
                }
                // Returns a shallow copy, so callers can reorder or clear the list without
                // touching the backup itself.
                return (new List<RegValueDetails>(m_regKeyBackup));
            }
        }

        protected RegistryModifyingSequence()
        {
            m_regKeyBackup = new List<RegValueDetails>();
        }

        /// <summary>
        /// Backs up any registry keys relevant to a sequence.
        /// </summary>
        /// <param name="regKeysToBackup">The registry keys to backup: root key plus subkey and value names.</param>
        /// <param name="verbose">Whether or not to display verbose messages (just the key being backed up).</param>
        /// <returns>Always true.</returns>
        protected bool BackUpRegistryKeys(List<RegKeyDetails> regKeysToBackup, bool verbose)
        {
            RegistryUtils regUtils = new RegistryUtils();
            // Reads the current values first. Whatever this dump returns is what can be restored
            // later, so values it skips cannot be restored.
            regUtils.ReadRegistryKeysToObjects(regKeysToBackup);

            Dictionary<RegKeyDetails, List<RegValueDetails>> keyDumpAsRVDs = regUtils.RegistryDumpAsValueDetails;
            foreach (RegKeyDetails regKey in keyDumpAsRVDs.Keys)
            {
                // Appends rather than replaces, so several backup calls on one instance build up a
                // combined list, and a later delete removes all of it.
                m_regKeyBackup.AddRange(keyDumpAsRVDs[regKey]);
                if(verbose)
                {
                    AddToLog("Backed up " + regKey.FullRegKeyName + ".");
                }
            }

            return true;
        }

        /// <summary>
        /// Deletes the registry values that m_regKeyBackup holds.
        /// </summary>
        /// <param name="verbose">Whether or not to add additional messages to the log.</param>
        /// <returns>True if no problems were encountered, false if not.</returns>
        protected bool DeleteRegistryKeys(bool verbose)
        {
            // Log lines are written once per key rather than per value, which assumes the values
            // of a key are listed next to each other.
            string lastKeyDeleted = "";

            foreach (RegValueDetails regKey in m_regKeyBackup)
            {
                try
                {
                    // The value is deleted from its own key below the hive. The false argument
                    // makes a value that is already missing a no-op rather than an error.
                    using (RegistryKey key = regKey.Key.GetRegKeyReadWrite())
                    {
                        key.DeleteValue(regKey.ValueName, false);
                    }

                    if (verbose && lastKeyDeleted != regKey.Key.FullRegKeyName)
                    {
                        AddToLog("Deleted " + regKey.Key.FullRegKeyName + ".");
                        lastKeyDeleted = regKey.Key.FullRegKeyName;
                    }
                }
                catch (Exception ex)
                {
                    AddToLog("Exception while deleting " + regKey.FullName + ":");
                    AddToLog(ex.ToString());
                    // Stops at the first failure, so values later in the list stay in the registry
                    // while the whole backup remains available for restore.
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Restores a registry backup that had its keys deleted or modified. Has no effect on registry keys that
        /// could not be backed up prior to modification.
        /// </summary>
        /// <param name="verbose">Whether or not to add additional messages to the log.</param>
        /// <returns>True if all registry keys were restored, false if any encountered an error.</returns>
        public bool RestoreRegistryKeys(bool verbose)
        {
            bool anyProblems = false;

            // Keeps going after a failure so that as many values as possible are restored; the
            // return only reports whether any failed.
            foreach (RegValueDetails regKey in m_regKeyBackup)
            {
                try
                {
                    if (regKey.Value != null)
                    {
                        regKey.WriteToRegistry();

                        if (verbose)
                        {
                            AddToLog("Restored " + regKey.FullName + ".");
                        }
                    }
                    else
                    {
                        if (verbose)
                        {
                            AddToLog("Unable to restore " + regKey.FullName + " (value is null).");
                        }
                        // A value backed up as null cannot be written back, so it is counted as a
                        // failure rather than silently skipped.
                        anyProblems = true;
                    }
                }
                catch (Exception ex)
                {
                    AddToLog("Exception while restoring " + regKey.FullName + ":");
                    AddToLog(ex.ToString());
                    anyProblems = true;
                }
            }

            return (!anyProblems);
        }

    }
}
