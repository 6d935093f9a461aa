/*
 * Gathers security settings through a SecuritySettingsUtils instance and exposes its XML as the
 * only log section. Execute replaces the instance Init created and fills it, and
 * GetLogSectionAsXml reads the current instance.
 */
using System;
using System.Xml;

namespace IEDiagDLL
{
    internal class DCSecuritySettings : DataCollector
    {
        private SecuritySettingsUtils m_SecuritySettingsUtils;

        public DCSecuritySettings()
        {
            m_Guid = new Guid("{352F9BB0-FB35-4fad-AFE3-C44581910A6F}");
            m_strName = "Security Settings";
            m_strDescription = "Gather all IE security settings";
        }

        internal override bool Init(IEConfig ieConfig)
        {
            m_IEConfig = ieConfig;
            m_SecuritySettingsUtils = new SecuritySettingsUtils();

            return true;
        }
        internal override bool CleanUp()
        {
            return true;
        }

        internal override bool Execute()
        {
            // A fresh instance per run, so the Data section reflects only the latest gathering.
            m_SecuritySettingsUtils = new SecuritySettingsUtils();
            m_SecuritySettingsUtils.GetSecuritySettingsInfo();

            return true;
        }

        internal override IEDiagLogSectionType[] GetLogSectionTypesAvailable()
        {
            IEDiagLogSectionType[] res = {IEDiagLogSectionType.Data};
            return res;
        }

        internal override XmlDocument GetLogSectionAsXml(IEDiagLogSectionType logSectionType)
        {
            switch (logSectionType)
            {
                case IEDiagLogSectionType.Data:
                    // Served from whichever instance was created last, which is Init's if Execute
                    // has not run.
                    return m_SecuritySettingsUtils.DataAsXml;

                default:
                    return base.GetLogSectionAsXml(logSectionType);
            }
        }
    }
}
