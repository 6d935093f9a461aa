/*
 * Runs network checks as a troubleshooter: Execute gathers data, runs diagnostics and hands
 * NetworkUtils an ordered list of sequences to analyze, and the Data log section returns that
 * analysis as XML.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Xml;

namespace IEDiagDLL
{
    class TSNetwork : TroubleShooter
    {
        private NetworkUtils m_networkUtils;
        private List<NetworkSequence> m_networkSequences;

        public TSNetwork()
        {
            m_Guid = new Guid("{095AB666-06FB-4777-9244-313D430A2C31}");
            m_strName = "Networking";
            m_strDescription = "Analayze networking settings and status";
            m_fEnabled = false;
        }

        internal override bool Init(IEConfig ieConfig)
        {
            m_IEConfig = ieConfig;
            m_networkUtils = new NetworkUtils();
            m_networkSequences = new List<NetworkSequence>();
            return true;
        }

        internal override bool Execute()
        {
            // Fresh helpers on each run, so a second Execute carries over no earlier sequences or
            // data.
            m_networkUtils = new NetworkUtils();
            m_networkSequences = new List<NetworkSequence>();

            m_networkUtils.GatherData();
            m_networkUtils.RunDiagnostics();
            m_networkSequences.Add(new IPConfigRenewSequence());

            // After the initial IP renew, each constructor receives the previous set sequence,
            // chaining auto-detect to fixed proxy to no proxy, and in the list each set sequence
            // is followed by a restore sequence built from it.
            SetConnectionsToAutoDetectSequence connSeqAutoDetect = new SetConnectionsToAutoDetectSequence();
            SetConnectionsToFixedProxySequence connSeqFixedProxy = new SetConnectionsToFixedProxySequence(connSeqAutoDetect);
            SetConnectionsToNoProxySequence connSeqNoProxy = new SetConnectionsToNoProxySequence(connSeqFixedProxy);
            m_networkSequences.Add(connSeqAutoDetect);
            m_networkSequences.Add(new RestoreRegistryValuesSequence(connSeqAutoDetect));
            m_networkSequences.Add(connSeqFixedProxy);
            m_networkSequences.Add(new RestoreRegistryValuesSequence(connSeqFixedProxy));
            m_networkSequences.Add(connSeqNoProxy);
            m_networkSequences.Add(new RestoreRegistryValuesSequence(connSeqNoProxy));
            
            m_networkUtils.Analyze(m_networkSequences);
            
            return true;
        }

        internal override bool CleanUp()
        {
            return true;
        }

        #region Log Files
        internal override IEDiagLogSectionType[] GetLogSectionTypesAvailable()
        {
            // One slot, left at the enum's zero value.
            IEDiagLogSectionType[] availableSctnTypes = new IEDiagLogSectionType[1];
            return availableSctnTypes;
        }

        internal override XmlDocument GetLogSectionAsXml(IEDiagLogSectionType logSectionType)
        {
            switch (logSectionType)
            {
                case IEDiagLogSectionType.Data:
                    // Reads the analysis from the NetworkUtils created by the latest Execute or
                    // Init.
                    return this.m_networkUtils.AnalysisAsXml;
                default:
                    return base.GetLogSectionAsXml(logSectionType);
            }
        }

        #endregion Log Files
    }
}
