//-----------------------------------------------------------------------------
//  Data Collector : Event Log
//  
//  Reads events from the Event Log that are related to IE
//  
//-----------------------------------------------------------------------------
using System;
using System.Xml;

namespace IEDiagDLL.DataCollectors
{
    /// <summary>
    /// Reads browser-related event log entries through EventLogUtils and passes its progress
    /// messages to this tool's status updates.
    /// </summary>
    internal class DCEventLog : DataCollector
    {
        private EventLogUtils m_EventLogUtils;

        public DCEventLog()
        {
            m_Guid = new Guid("{81FF8BA7-8BB7-4994-B6C1-6BAFBCC472C5}");
            m_strName = "Event Log Information";
            m_strDescription = @"Gather information from the EventLog for IE";
        }

        internal override bool Init(IEConfig ieConfig)
        {
            m_IEConfig = ieConfig;
            m_EventLogUtils = new EventLogUtils();

            return true;
        }

        internal override bool Execute()
        {
            // A new helper per run means the handler below is attached once to each instance, not
            // stacked on a reused one.
            m_EventLogUtils = new EventLogUtils();

            // Subscribed before GetEventLogInfo, so progress raised during the read reaches
            // StatusUpdate.
            m_EventLogUtils.UtilStatusUpdate += ShowEventLogUtilStatus;

            m_EventLogUtils.GetEventLogInfo();

            return true;
        }
        /// <summary>
        /// Forwards only the Status text from the helper's update.
        /// </summary>
        internal void ShowEventLogUtilStatus(object sender, IEDiagToolStatusUpdate toolStatus)
        {
            StatusUpdate(toolStatus.Status);
        }

        internal override bool CleanUp()
        {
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
                    // Reads from the helper created in the latest Execute, or from Init's helper
                    // if Execute has not run.
                    return m_EventLogUtils.EventLogInfoAsXml;

                default:
                    return base.GetLogSectionAsXml(logSectionType);
            }
        }
	}
}
