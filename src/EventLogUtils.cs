/*
 * Collects Application event log entries whose message or replacement strings match iexplore or
 * iepreview, and renders them as XML and as plain text. EventLogEntryDetails keeps the values of
 * each entry, trims its binary data, and picks out a faulting module name for Application Error
 * events. EventLogUtils.GetEventLogInfo opens the log, gathers matching entries through
 * GetEventLogEntries, and appends one record per entry to its XmlDocument with AddEntryToXML. The
 * text form is produced from that document afterwards, so it relies on the element order that
 * AddEntryToXML writes. Progress is reported through the UtilStatusUpdate event while entries are
 * scanned.
 */
using System;
using System.Globalization;
using System.Xml;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Management;
using System.Diagnostics;

namespace IEDiagDLL
{
    /// <summary>
    /// Storage class for event log entries.
    /// </summary>
    class EventLogEntryDetails
    {
        private int m_nEventRecordIndex;
        public int EventRecordIndex
        {
            get { return m_nEventRecordIndex; }
        }

        private long m_nInstanceId;
        public long InstanceId
        {
            get { return m_nInstanceId; }
        }

        private String m_strSource;
        public String Source
        {
            get { return m_strSource; }
        }

        private DateTime  m_dtTimeGenerated;
        public DateTime TimeGenerated
        {
            get { return m_dtTimeGenerated; }
        }

        private DateTime  m_dtTimeWritten;
        public DateTime TimeWritten
        {
            get { return m_dtTimeWritten; }
        }

        private String m_strLogname;
        public String Logname
        {
            get { return m_strLogname; }
        }

        private String m_strUserName;
        public String UserName
        {
            get { return m_strUserName; }
        }

        private String m_strMachineName;
        public String MachineName
        {
            get { return m_strMachineName; }
        }
               
        private String[] m_ReplacementStrings;
        public String[] ReplacementStrings
        {
            get { return m_ReplacementStrings; }
        }

        private String m_strMessage;
        public String Message
        {
            get { return m_strMessage; }
        }
	    
        private Byte[] m_Data;
        public Byte[] Data
        {
            get { return m_Data; }
        }

        String m_strFaultingModule;
        public String FaultingModule
        {
            get { return m_strFaultingModule; }
        }
        /// <summary>
        /// Returns an empty string unless the source is Application Error, compared without regard
        /// to case. Otherwise it returns, in its original case, the first replacement string that
        /// contains a word followed by .dll, .exe or .ocx, where the text just before the dot does
        /// not end in iexplore or iepreview. Example: "mshtml.dll" is returned, while a string
        /// holding only "iexplore.exe" is skipped because the lookbehind rejects it.
        /// </summary>
        private String GetFaultingModule()
        {
            // Find the faulting module.
            if( m_strSource.ToUpper( CultureInfo.InvariantCulture) != "APPLICATION ERROR" )
            {
                return "";
            }

            foreach(String curStr in m_ReplacementStrings)
            {
                String upperStr = curStr.ToUpper( CultureInfo.InvariantCulture);
                Regex curRegex = new Regex(@"\w{1,}(?<!iexplore|iepreview)\.(dll|exe|ocx){1}", RegexOptions.IgnoreCase);
                if(curRegex.IsMatch( upperStr ) )
                {
                    return curStr;
                }
            }

            return "";
        }






	    /// <summary>
	    /// Reads every value it keeps from entry here. Binary data is cut to its first 256 bytes: a
	    /// 1000-byte payload keeps bytes 0 to 255, and an 80-byte payload is kept whole.
	    /// </summary>
	    public EventLogEntryDetails(EventLogEntry entry, String strLogname)
        {
            m_nEventRecordIndex = entry.Index;
            m_nInstanceId = entry.InstanceId;
            m_strSource = entry.Source;
            m_dtTimeGenerated = entry.TimeGenerated;
            m_dtTimeWritten = entry.TimeWritten;
            m_strLogname = strLogname;
            m_strMachineName = entry.MachineName;
            m_strUserName= entry.UserName;
            m_ReplacementStrings = entry.ReplacementStrings;
            m_strMessage = entry.Message;
            m_Data  = new Byte[ Math.Min(256, entry.Data.Length) ];
            Array.Copy(entry.Data, m_Data, Math.Min(256, entry.Data.Length ) );

            // Computed last because it reads m_strSource and m_ReplacementStrings, which must
            // already be set.
            m_strFaultingModule = GetFaultingModule();
        }
    }




    class EventLogUtils
    {
        // Variables
        private XmlDocument m_xmlEventLogInfo;
        /// <summary>
        /// Replaced on each GetEventLogInfo call by the newly gathered list.
        /// </summary>
        private List<EventLogEntryDetails> m_ListOfEventLogEntries;


        // Events
        public event EventHandler<IEDiagToolStatusUpdate> UtilStatusUpdate;

        // Properties
        public XmlDocument EventLogInfoAsXml
        {
            get { return m_xmlEventLogInfo; }
        }
        public String EventLogInfoAsText
        {
            get
            {
                return GetEventLogInfoAsText();
            }
        }




        public EventLogUtils()
        {
            m_xmlEventLogInfo = new XmlDocument();
            m_ListOfEventLogEntries = new List<EventLogEntryDetails>();
        }

        /// <summary>
        /// Raises UtilStatusUpdate only when a handler is attached; with none, the message is
        /// dropped.
        /// </summary>
        public void UpdateStatus(String strStatus)
        {
            if (UtilStatusUpdate != null)
            {
                UtilStatusUpdate(this, new IEDiagToolStatusUpdate(strStatus));
            }
        }


        /// <summary>
        /// Walks the log from its highest index down to 0 and keeps entries whose message or any
        /// replacement string matches iexplore or iepreview, without regard to case. When
        /// fNewestToOldest is set, each kept entry is inserted at the front, so the list ends in
        /// ascending index order. When it is not set, entries are appended and the list is in
        /// descending index order.
        /// </summary>
        public List<EventLogEntryDetails> GetEventLogEntries(EventLog evtLog, bool fNewestToOldest )
        {
            List<EventLogEntryDetails> listOfSortedEventLogEntryDetails = new List<EventLogEntryDetails>();

            const int MAX_COLLECT_EVENTS = 100;
            int iEventCount = 0;
            bool fOccurredDuringIE = false;

            Regex ieProcessRegex = new Regex("iexplore|iepreview", RegexOptions.IgnoreCase);

            for (int i = evtLog.Entries.Count - 1; i >= 0; i--)
            {
                EventLogEntry curEntry = evtLog.Entries[i];
                fOccurredDuringIE = false;

                // Reported once per scanned entry, with the count of entries kept so far and
                // before this entry is checked.
                UpdateStatus("Found " + iEventCount.ToString(CultureInfo.InvariantCulture) + " events.");

                // If the message does not mention the browser process,
                // check the replacement strings for it.
                if( ieProcessRegex.IsMatch( curEntry.Message ) == false)
                {

                    // A single matching replacement string is enough to keep the entry; later
                    // matches change nothing.
                    foreach (String entryString in curEntry.ReplacementStrings)
                    {
                        if (ieProcessRegex.IsMatch(entryString))
                        {
                            fOccurredDuringIE = true;
                        }
                    }

                    if (fOccurredDuringIE == false)
                    {
                        continue;   // skip this event log entry
                    }
                }


                if (fNewestToOldest)
                {
                    listOfSortedEventLogEntryDetails.Insert(0, new EventLogEntryDetails(curEntry, evtLog.LogDisplayName));
                }
                else
                {
                    listOfSortedEventLogEntryDetails.Add(new EventLogEntryDetails(curEntry, evtLog.LogDisplayName)); 
                }



                iEventCount++;


                // The check comes after the increment, so the loop stops right after the 101st
                // kept entry and at most 101 entries are returned.
                if (iEventCount > MAX_COLLECT_EVENTS)
                {
                    break;
                }
            }

            return listOfSortedEventLogEntryDetails;
        }


        /// <summary>
        /// Builds the root EventLogInfo element only on the first call. Later calls append further
        /// records to the same document, while the Count attribute reflects only the entries
        /// gathered in this call. Returns false, before any records are added, if the Application
        /// log does not exist.
        /// </summary>
        public bool GetEventLogInfo()
        {
            if (m_xmlEventLogInfo.DocumentElement == null)
            {
                m_xmlEventLogInfo.LoadXml("<?xml version=\"1.0\" ?>\n" + "<EventLogInfo></EventLogInfo>");
            }



            EventLog evtLog = new EventLog("Application");

            if (!EventLog.Exists(evtLog.Log))
            {
                evtLog.Dispose();
                return false;
            }

            m_ListOfEventLogEntries.Clear();

            m_ListOfEventLogEntries = GetEventLogEntries(evtLog, true );
            // The log is disposed once entries are gathered; the XML is then built from the
            // EventLogEntryDetails objects.
            evtLog.Dispose();

            foreach(EventLogEntryDetails curEventLogEntryDetails in m_ListOfEventLogEntries)
            {
                AddEntryToXML(curEventLogEntryDetails);
            }

            m_xmlEventLogInfo.DocumentElement.SetAttribute("Count", m_ListOfEventLogEntries.Count.ToString( CultureInfo.InvariantCulture ));

            return true;
        }

        /// <summary>
        /// Appends one EventRecordID element to the document root. It holds a System element with
        /// seven children in a fixed order, an optional FaultingModule, then EventData, Message,
        /// and BinaryData when the entry has data. GetEventLogInfoAsText reads the children of
        /// System by position, so that order must not change. The root element must already exist,
        /// as GetEventLogInfo ensures.
        /// </summary>
        public bool  AddEntryToXML(EventLogEntryDetails entryDetails)
        {
            // Create the record xml element
            XmlElement eventRecordNode = m_xmlEventLogInfo.CreateElement("EventRecordID");
            eventRecordNode.SetAttribute("ID", entryDetails.EventRecordIndex.ToString( CultureInfo.InvariantCulture) );
            m_xmlEventLogInfo.DocumentElement.AppendChild(eventRecordNode);

            // Create the System element
            XmlElement systemNode = m_xmlEventLogInfo.CreateElement("System");
            eventRecordNode.AppendChild(systemNode);

            XmlElement eventIdNode = m_xmlEventLogInfo.CreateElement("EventID");
            // Masks off the top four bits of the 64-bit instance id; for example, 0x40000003
            // becomes 3.
            eventIdNode.SetAttribute("Value", (0x0fffffff & entryDetails.InstanceId).ToString( CultureInfo.InvariantCulture) );
            systemNode.AppendChild(eventIdNode);

            XmlElement providerNode = m_xmlEventLogInfo.CreateElement("Provider");
            providerNode.SetAttribute("Name", entryDetails.Source);
            systemNode.AppendChild(providerNode);

            XmlElement timeCreatedNode = m_xmlEventLogInfo.CreateElement("TimeCreated");
            // Date and time use the current culture's short date and long time formats, so the
            // text differs between locales.
            timeCreatedNode.SetAttribute("SystemTime", entryDetails.TimeGenerated.ToShortDateString() + " " + entryDetails.TimeGenerated.ToLongTimeString());
            systemNode.AppendChild(timeCreatedNode);

            XmlElement timeWrittenNode = m_xmlEventLogInfo.CreateElement("TimeWritten");
            timeWrittenNode.SetAttribute("SystemTime", entryDetails.TimeWritten.ToShortDateString() + " " + entryDetails.TimeWritten.ToLongTimeString());
            systemNode.AppendChild(timeWrittenNode);

            XmlElement logNode = m_xmlEventLogInfo.CreateElement("Log");
            logNode.SetAttribute("Name", entryDetails.Logname);
            systemNode.AppendChild(logNode);

            XmlElement computerNode = m_xmlEventLogInfo.CreateElement("Computer");
            computerNode.SetAttribute("Name", entryDetails.MachineName);
            systemNode.AppendChild(computerNode);

            XmlElement userNameNode = m_xmlEventLogInfo.CreateElement("UserName");
            userNameNode.SetAttribute("Name", entryDetails.UserName);
            systemNode.AppendChild(userNameNode);

            if (entryDetails.FaultingModule.Length > 0)
            {
                XmlElement faultingModuleNode = m_xmlEventLogInfo.CreateElement("FaultingModule");
                faultingModuleNode.SetAttribute("Name", entryDetails.FaultingModule);
                eventRecordNode.AppendChild(faultingModuleNode);
            }


            // Create the EventData element
            XmlElement eventDataNode = m_xmlEventLogInfo.CreateElement("EventData");
            eventRecordNode.AppendChild(eventDataNode);

            // Empty replacement strings get no Data element.
            foreach (String dataStr in entryDetails.ReplacementStrings)
            {
                if (dataStr.Length > 0)
                {
                    XmlElement dataNode = m_xmlEventLogInfo.CreateElement("Data");
                    dataNode.InnerText = dataStr;
                    eventDataNode.AppendChild(dataNode);
                }
            }

            GeneralUtils.AddNodeAndCDataToXml(m_xmlEventLogInfo, eventRecordNode, "Message", entryDetails.Message);


            // Bytes become two-digit uppercase hex separated by single spaces; for example, {0x0A,
            // 0xFF} gives "0A FF".
            if (entryDetails.Data.Length > 0)
            {
                String strBinaryData = String.Format(CultureInfo.InvariantCulture, "{0:X2}", entryDetails.Data[0]);

                for (int i = 1; i < entryDetails.Data.Length; i++)
                {
                    strBinaryData += String.Format(CultureInfo.InvariantCulture, " {0:X2}", entryDetails.Data[i]);
                }

                GeneralUtils.AddNodeAndCDataToXml(m_xmlEventLogInfo, eventRecordNode, "BinaryData", strBinaryData);
            }

            return true;
        }

        /// <summary>
        /// Returns null when no document root exists. Each record is read by position: its first
        /// child must be System, and the first seven children of System must be the ones
        /// AddEntryToXML writes, or the indexing fails. FaultingModule and BinaryData elements are
        /// left out of the text.
        /// </summary>
        private String GetEventLogInfoAsText()
        {
            if (m_xmlEventLogInfo == null       ||
                m_xmlEventLogInfo.DocumentElement == null)
            {
                return null;
            }

            StringBuilder strBuilder = new StringBuilder();

            XmlNode rootNode = m_xmlEventLogInfo.DocumentElement;

            foreach(XmlNode eventRecordNode in rootNode.ChildNodes)
            {   
                string strId = eventRecordNode.Attributes["ID"].Value;
                strBuilder.Append("EventRecordID: " + strId + "\n");

                XmlNode sysNode = eventRecordNode.ChildNodes[0];
                strBuilder.Append("System:\n");

                XmlNode eventNode = sysNode.ChildNodes[0];
                XmlNode providerNode = sysNode.ChildNodes[1];
                XmlNode timeCreatedNode = sysNode.ChildNodes[2];
                XmlNode timeWrittenNode = sysNode.ChildNodes[3];
                XmlNode logNode = sysNode.ChildNodes[4];
                XmlNode computerNode = sysNode.ChildNodes[5];
                XmlNode userNameNode = sysNode.ChildNodes[6];

                strBuilder.Append("    EventID       = " + eventNode.Attributes["Value"].Value + "\n");
                strBuilder.Append("    Provider      = " + providerNode.Attributes["Name"].Value + "\n");
                strBuilder.Append("    TimeCreated   = " + timeCreatedNode.Attributes["SystemTime"].Value + "\n");
                strBuilder.Append("    TimeWritten   = " + timeWrittenNode.Attributes["SystemTime"].Value + "\n");
                strBuilder.Append("    Log           = " + logNode.Attributes["Name"].Value + "\n");
                strBuilder.Append("    Computer Name = " + computerNode.Attributes["Name"].Value + "\n");
                strBuilder.Append("    User Name     = " + userNameNode.Attributes["Name"].Value + "\n");

                XmlNode eventDataNode = eventRecordNode["EventData"];
                
                strBuilder.Append("EventData:\n");

                foreach (XmlNode dataNode in eventDataNode.ChildNodes)
                {
                    strBuilder.Append("    Data          = " + dataNode.InnerText + "\n");
                }

                strBuilder.Append("Message:\n");

                XmlNode messageNode = eventRecordNode["Message"];
                strBuilder.Append(messageNode.InnerText);
                strBuilder.Append("\n\n");
            }

            return strBuilder.ToString();
        }
    }

}
