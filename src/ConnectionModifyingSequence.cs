using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace IEDiagDLL
{
    /// <summary>
    /// Derived class of RegistryModifyingSequence that provides services for backing up, deleting and reconfiguring
    /// the WinINET connection settings.
    /// </summary>
    internal abstract class ConnectionModifyingSequence : RegistryModifyingSequence
    {
        /// <summary>
        /// Class that (when called) checks if any instances of a certain ConnectionModifyingSequence showed up in the
        /// sequences performed so far.
        /// </summary>
        private FailedSequenceFinder m_failedSequenceFinder;

        /// <summary>
        /// False if the constructor was called without a sequenceToCheckFor.
        /// </summary>
        public bool ShouldCheckForFailedSequences
        {
            get { return m_failedSequenceFinder != null; }
        }

        /// <summary>
        /// The array of sequences that this sequence needs to see if failed prior to running or not.
        /// </summary>
        public ConnectionModifyingSequence[] SequencesToCheckFor
        {
            get
            {
                if(m_failedSequenceFinder == null)
                {
                    // Returns an empty array instead of null, so callers can format or loop over
                    // it without a check.
                    return new ConnectionModifyingSequence[0];
                }

                NetworkSequence[] sequencesToCheckFor = m_failedSequenceFinder.SequencesToCheckFor;
                ConnectionModifyingSequence[] theArray = new ConnectionModifyingSequence[sequencesToCheckFor.Length];
                for(int i = 0; i < sequencesToCheckFor.Length; i++)
                {
                    // The constructor only accepts ConnectionModifyingSequence items, so this cast
                    // holds for what the finder was given.
                    theArray[i] = (ConnectionModifyingSequence)sequencesToCheckFor[i];
                }
                return theArray;
            }
        }

        protected ConnectionModifyingSequence(ConnectionModifyingSequence[] sequencesToCheckFor)
        {
            // Only the first element is null-checked; a null array, an empty array or a null first
            // item all turn off the failed-sequence check.
            if (sequencesToCheckFor == null || sequencesToCheckFor.Length == 0 || sequencesToCheckFor[0] == null)
            {
                m_failedSequenceFinder = null;
                return;
            }

            m_failedSequenceFinder = new FailedSequenceFinder(sequencesToCheckFor);
        }

        /// <summary>
        /// Determines the last failed member of this sequence's family of sequences.
        /// </summary>
        /// <param name="failedSequences">List of sequences that returned values other than 
        /// <see cref="IEDiagDLL.NetworkSequence.Result.NotApplicable"/>.</param>
        protected ConnectionModifyingSequence CheckForFailedSequence(List<NetworkSequence> failedSequences)
        {
            if (m_failedSequenceFinder == null)
            {
                return null;
            }

            NetworkSequence sequence = m_failedSequenceFinder.CheckForFailedSequence(failedSequences);
            // Anything the finder returns that is not a ConnectionModifyingSequence, null
            // included, is treated as not found.
            if (sequence is ConnectionModifyingSequence)
            {
                return (ConnectionModifyingSequence)sequence;
            }
            return null;
        }

        /// <summary>
        /// Backs up the WinINET registry keys in connections, and deletes the connections subkeys.
        /// </summary>
        /// <param name="verbose">Whether or not to add additional messages to the log.</param>
        /// <returns>Always true.</returns>
        protected bool BackupAndDeleteWinINETKeys(bool verbose)
        {
            string[] keyNames = { "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\Connections" };
            List<RegKeyDetails> keys = new List<RegKeyDetails>();

            foreach (string keyName in keyNames)
            {
                keys.Add(new RegKeyDetails(keyName, true));
            }

            // The backup must be taken before the delete, because DeleteRegistryKeys removes
            // exactly the values recorded in the backup.
            BackUpRegistryKeys(keys, verbose);
            // The delete result is discarded, so this method returns true even if some values
            // could not be removed.
            DeleteRegistryKeys(verbose);
            return true;
        }

        /// <summary>
        /// Gets all connectoids and their proxy configurations.
        /// </summary>
        protected List<WinINETProxyInfo> GetConnectoidProxyConfigurations()
        {
            List<WinINETProxyInfo> connectoids = new List<WinINETProxyInfo>();

            // Index 0 is always the default LAN settings (no connection name); the named RAS
            // connections follow.
            WinINETProxyInfo defaultConnectoid = new WinINETProxyInfo(null);
            defaultConnectoid.GetFromWinINET();
            connectoids.Add(defaultConnectoid);

            string[] connectoidNames = RASInfo.GetConnectionNames();
            // A null list of names is treated as having no dial-up connections, leaving only the
            // default entry.
            if (connectoidNames != null)
            {
                foreach (string connName in connectoidNames)
                {
                    WinINETProxyInfo connectoid = new WinINETProxyInfo(connName);
                    connectoid.GetFromWinINET();
                    connectoids.Add(connectoid);
                }
            }

            return connectoids;
        }

        /// <summary>
        /// Sets a connectoid to use a particular proxy type and proxy.
        /// </summary>
        /// <param name="proxyType">The proxy type to set the connectoid to.</param>
        /// <param name="fixedProxy">If proxyType isn't NetworkProxyType.Fixed, this should be null. Otherwise,
        /// this should point to the fixed HTTP, FTP, HTTPS, and Sock proxies.</param>
        /// <returns>False if a fixed proxy was requested without a proxy string, true otherwise.</returns>
        protected bool SetConnectoidProxyConfiguration(
            WinINETProxyInfo connectoidConfig,
            NetworkProxyType proxyType,
            string fixedProxy)
        {
            if(proxyType == NetworkProxyType.Fixed)
            {
                // Checked before any field is set, so a rejected call leaves the config untouched.
                if(fixedProxy == null || fixedProxy == "")
                {
                    return false;
                }
            }

            // Discovery flags, bypass list and script URL are cleared for every proxy type, so an
            // existing PAC script or bypass list is dropped in each mode.
            connectoidConfig._iDiscoveryFlags = 0x00;
            connectoidConfig._sHostsThatBypass = String.Empty;
            connectoidConfig._sScriptURL = String.Empty;
            connectoidConfig.bAllowDirect = true;

            switch (proxyType)
            {
                case NetworkProxyType.IE:
                    connectoidConfig.bAutoDetect = true;
                    connectoidConfig.bUseManualProxies = false; // make sure we don't use these
                    connectoidConfig.sFtpProxy = connectoidConfig.sHttpProxy = connectoidConfig.sHttpsProxy = connectoidConfig.sSocksProxy = String.Empty;
                    break;
                case NetworkProxyType.Fixed:
                    connectoidConfig.bAutoDetect = false;
                    connectoidConfig.bUseManualProxies = true;
                    connectoidConfig.sFtpProxy = connectoidConfig.sHttpProxy = connectoidConfig.sHttpsProxy = connectoidConfig.sSocksProxy = fixedProxy;
                    break;
                case NetworkProxyType.None:
                    connectoidConfig.bAutoDetect = false;
                    connectoidConfig.bUseManualProxies = false;
                    connectoidConfig.sFtpProxy = connectoidConfig.sHttpProxy = connectoidConfig.sHttpsProxy = connectoidConfig.sSocksProxy = String.Empty;
                    break;
            }

            return true;
        }
    }
}
