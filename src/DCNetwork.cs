/*
 * Collects network properties, proxy details and diagnostic results through a NetworkUtils
 * instance. Execute builds a fresh instance and fills it, and the Data section reads that same
 * instance's XML.
 */
using System;
using System.Xml;

namespace IEDiagDLL
{
    internal class DCNetwork : DataCollector
    {
        private NetworkUtils m_networkUtils;

        public DCNetwork()
        {
            m_Guid = new Guid("{F1912745-4B91-495e-B9A6-8CBEC2B7F68F}");
            m_strName = "Networking";
            m_strDescription = "Gather network properties and diagnostics results";
        }

        internal override bool Init(IEConfig ieConfig)
        {
            m_IEConfig = ieConfig;
            m_networkUtils = new NetworkUtils();

            return true;
        }

        internal override bool Execute()
        {
            // A new instance on each run keeps results from an earlier run out of the output.
            m_networkUtils = new NetworkUtils();
            m_networkUtils.GatherData();
            m_networkUtils.GatherDumpProxyInfoData();
            m_networkUtils.RunDiagnostics();
            return true;
        }

        internal override bool CleanUp()
        {
            return true;
        }

        internal override IEDiagLogSectionType[] GetLogSectionTypesAvailable()
        {
            IEDiagLogSectionType[] res = { IEDiagLogSectionType.Data };
            return res;
        }

        internal override XmlDocument GetLogSectionAsXml(IEDiagLogSectionType logSectionType)
        {
            switch (logSectionType)
            {
                case IEDiagLogSectionType.Data:
                    // This returns the object Execute filled. Before Execute it returns the one
                    // created by Init.
                    return m_networkUtils.DataAsXml;

                default:
                    return base.GetLogSectionAsXml(logSectionType);
            }
        }
    }
}
