/*
 * Runs an interactive add-on troubleshooter, disabled by default, and reports its results as XML.
 * Init creates helpers, empty lists and a log, and must precede GetLogSectionAsXml, which reads
 * them. Execute shows a modal TSAddOnsUI dialog and, once it closes, takes the dialog's Log as
 * this tool's log. For the Data section, GetXMLReport writes one SuspectedAddOn element per entry
 * of m_SuspectedAddOns, followed by a description and the log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;

namespace IEDiagDLL
{
    /// <summary>
    /// This class handles the troubleshooting of IE addons
    /// </summary>
    class TSAddOns : TroubleShooter
    {

        #region Private Members

        private XmlDocument m_xmlDoc;
        private AddOnUtils m_AddOnUtils;
        private EventLogUtils m_EventLogUtils;
        private List<AddOnDetails> m_addOns;
        private List<SuspectedAddOn> m_SuspectedAddOns;
        private List<EventLogEntryDetails> m_evtLogEntries;
        private StringBuilder m_Log;
        #endregion
       
        #region Constructors

        public TSAddOns()
        {
            m_Guid = new Guid("{9756104B-1089-4453-AC9B-FD41ECAFCF31}");
            m_strName = "Add-Ons";
            m_strDescription = "Analyze and troubleshoot currently installed Add-ons";
            m_xmlDoc = new XmlDocument();
            m_fEnabled = false;
        }
        #endregion
        #region Tool Specific
        internal override bool Init(IEConfig ieConfig)
        {
            m_IEConfig = ieConfig;

            m_AddOnUtils = new AddOnUtils(m_IEConfig);
            m_EventLogUtils = new EventLogUtils();

            m_addOns = new List<AddOnDetails>();

            m_evtLogEntries = new List<EventLogEntryDetails>();

            m_SuspectedAddOns = new List<SuspectedAddOn>();

            m_Log = new StringBuilder();

            return true;
        }

        internal override bool Execute()
        {
            // Build UI and let the user do stuff
            TSAddOnsUI tsAddOnsUI = new TSAddOnsUI(m_IEConfig);
            // ShowDialog blocks until the user closes the dialog; Log is read before Dispose, and
            // m_Log then refers to the dialog's StringBuilder in place of the one Init created.
            tsAddOnsUI.ShowDialog();
            m_Log = tsAddOnsUI.Log;
            tsAddOnsUI.Dispose();

            return true;
        }

        internal override bool CleanUp()
        {
            return true;
        }
        #endregion

        #region Logging
        /// <summary>
        /// Retreive this tools log section type for this tool
        /// </summary>
        /// <returns></returns>
        internal override IEDiagLogSectionType[] GetLogSectionTypesAvailable()
        {
            IEDiagLogSectionType[] logTypes = new IEDiagLogSectionType[1];
            logTypes[0] = IEDiagLogSectionType.Data;
            return logTypes;
        }

        private XmlDocument GetXMLReport()
        {
            // Returns null only when there are no suspected add-ons and the log is empty; either
            // one alone is enough to produce a document.
            if (m_SuspectedAddOns.Count == 0 && m_Log.Length == 0)
            {
                return null;
            }

            // Setup Document root and settings
            m_xmlDoc.LoadXml(
                "<?xml version=\"1.0\" ?>\n" +
                "<SuspectedAddons>\n" +
                "</SuspectedAddons>\n");

            XmlElement addOnNode;

            foreach (SuspectedAddOn suspectedAddOn in m_SuspectedAddOns)
            {
                addOnNode = m_xmlDoc.CreateElement("SuspectedAddOn");
                addOnNode.SetAttribute("Name", suspectedAddOn.AddOnDetails.Name);
                addOnNode.SetAttribute("Enabled", suspectedAddOn.AddOnDetails.Enabled ? "TRUE" : "FALSE");
                // InstanceCount is the number of event log entries for the add-on; with two
                // entries it is "2", and its Instance children get Index "0" and "1".
                addOnNode.SetAttribute("InstanceCount", suspectedAddOn.EventLogEntries.Count.ToString(CultureInfo.InvariantCulture));

                m_xmlDoc.DocumentElement.AppendChild(addOnNode);

                int i = 0;
                XmlElement instanceNode;
                
                foreach (EventLogEntryDetails evtEntry in suspectedAddOn.EventLogEntries)
                {
                    instanceNode = m_xmlDoc.CreateElement("Instance");
                    instanceNode.SetAttribute("Index", i.ToString(CultureInfo.InvariantCulture));
                    // OccurenceDate uses TimeGenerated.ToString() in the current culture, unlike
                    // the invariant-culture numbers above.
                    instanceNode.SetAttribute("OccurenceDate", evtEntry.TimeGenerated.ToString());

                    addOnNode.AppendChild(instanceNode);
                    i++;
                }
            }

            // Description and Log are appended after all SuspectedAddOn elements, so they come
            // last under the root.
            GeneralUtils.AddNodeAndTextToXml(m_xmlDoc, m_xmlDoc.DocumentElement, "Description", "Add-On Troubleshooter Log");
            GeneralUtils.AddNodeAndCDataToXml(m_xmlDoc, m_xmlDoc.DocumentElement, "Log", m_Log.ToString());

            return m_xmlDoc;
        }
        /// <summary>
        /// Returns the logged data from Execute() as XML
        /// </summary>
        /// <returns>If log does not exist or can not be created returns null</returns>
        internal override XmlDocument GetLogSectionAsXml(IEDiagLogSectionType logSectionType)
        {
            switch (logSectionType)
            {
                case IEDiagLogSectionType.Data:
                    {
                        return GetXMLReport();
                    }
            }

            return base.GetLogSectionAsXml(logSectionType);
        }

        #endregion
    }
}
