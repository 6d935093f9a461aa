/*
 * Records the process events that a ProcessWatcher sees between Execute and Stop, and turns them
 * into XML. Stop builds a document whose root holds the start and end times, a ProcessEvents
 * element with one child per event, and a FileInformation element with details for each distinct
 * executable path. GetLogSectionAsXml adds questionnaire answers to that stored document for
 * SolicitedData, or builds a separate document from the watcher's error text for Errors. CleanUp
 * drops the document, so both sections return null until the next Stop.
 */
using System;
using System.IO;
using System.Xml;
using System.Globalization;
using IEDiagDLL.WMI.Win32;
using System.Collections.Generic;

namespace IEDiagDLL
{
    /// <summary>
    /// Process Logger Tool
    /// -- Collect the running processes at diag
    /// </summary>
    internal class CAProcessLogger : CaptureTool
    {
        /// <summary>
        /// A new watcher is created by each Execute. Stop and the Errors branch use it, so Execute
        /// must come first.
        /// </summary>
        private ProcessWatcher m_processWatcher;
        private String m_ErrorText;
        private DateTime m_startTime;
        private DateTime m_endTime;
        /// <summary>
        /// This stays null until Stop, and CleanUp resets it to null.
        /// </summary>
        private XmlDocument m_xmlData;

        public XmlDocument DataAsXml
        {
            get { return m_xmlData; }
        }

        public CAProcessLogger()
            : base()
        {
            m_Guid = new Guid("{240A13F9-3714-4b2b-B544-592D18C33032}");
            m_strName = "Process Logger";
            m_strDescription = "Logs Running processes";
            this.Answers = null;
        }

        internal override bool Execute()
        {
            // A fresh watcher per run means events from earlier runs are not reported again.
            m_processWatcher = new ProcessWatcher();
            m_startTime = DateTime.Now;
            m_processWatcher.StartCapture();
            this.Answers = null;
            return true;
        }

        internal override bool Stop()
        {
            m_processWatcher.StopCapture();
            m_endTime = DateTime.Now;
            m_xmlData = new XmlDocument();
            // A new XmlDocument has no root, so this branch is always taken. The times are written
            // with DateTime's default culture-dependent format, unlike the invariant format used
            // for each event.
            if (m_xmlData.DocumentElement == null)
            {
                m_xmlData.LoadXml("<?xml version=\"1.0\" ?>\n<ProcessLogInformation StartTime = \"" + m_startTime + "\" EndTime = \"" + m_endTime + "\"></ProcessLogInformation>");
            }
            AddLogToXml();

            return true;
        }


        internal override IEDiagLogSectionType[] GetLogSectionTypesAvailable()
        {
            IEDiagLogSectionType[] logSectionTypesAvailable = new IEDiagLogSectionType[2];
            logSectionTypesAvailable[0] = IEDiagLogSectionType.SolicitedData;
            logSectionTypesAvailable[1] = IEDiagLogSectionType.Errors;
            return logSectionTypesAvailable;
        }
        internal override XmlDocument GetLogSectionAsXml(IEDiagLogSectionType logSectionType)
        {
            if (m_xmlData != null)
            {
                if (logSectionType == IEDiagLogSectionType.SolicitedData)
                {
                    // The XPath is evaluated from the document node, so it finds the
                    // ProcessLogInformation root itself.
                    XmlNode xnode = EnsureLogNode();
                    // Each call made while Answers is set appends another CaptureAnswers element
                    // to the same stored document.
                    if (Answers != null)
                    {
                        XmlElement captureElement = m_xmlData.CreateElement("CaptureAnswers");
                        processAnswers(Answers, m_xmlData, captureElement);
                        xnode.AppendChild(captureElement);
                    }
                    return m_xmlData;
                }
                else if (logSectionType == IEDiagLogSectionType.Errors)
                {
                    XmlDocument xmlError = new XmlDocument();
                    // The watcher's current error text is read at the moment the section is
                    // requested.
                    m_ErrorText = m_processWatcher.ErrorText;
                    GeneralUtils.AddNodeAndTextToXml(xmlError, xmlError, "ProcessLogErrors", m_ErrorText);
                    return xmlError;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the ProcessLogInformation root. A new element is created and appended under the
        /// document element only if the root is not found.
        /// </summary>
        private XmlNode EnsureLogNode()
        {
            XmlNode xnode = m_xmlData.SelectSingleNode("ProcessLogInformation");
            if (xnode == null)
            {
                xnode = m_xmlData.CreateElement("ProcessLogInformation");
                m_xmlData.DocumentElement.AppendChild(xnode);
            }
            return xnode;
        }

        /// <summary>
        /// When no events were recorded, neither ProcessEvents nor FileInformation is added.
        /// </summary>
        private void AddLogToXml()
        {
            XmlNode xnode = EnsureLogNode();
            List<ProcessWatcher.ProcessDetails> procDetails = m_processWatcher.m_processDetails;
            if (procDetails.Count > 0)
            {
                List<string> uniqueExPath = new List<string>();
                XmlElement logevents = m_xmlData.CreateElement("ProcessEvents");
                AddDetailsToXml(procDetails, logevents, uniqueExPath);
                xnode.AppendChild(logevents);
                AddFileDetailsToXml(uniqueExPath, xnode);
            }

        }

        /// <summary>
        /// Environment variables in each path are expanded before its file details are read, and
        /// each path gets one File element.
        /// </summary>
        private void AddFileDetailsToXml(List<string> uniqueExPath, XmlNode propertyNode)
        {
            FileUtils fileUtils= new FileUtils();
            XmlElement fileInfo = m_xmlData.CreateElement("FileInformation");
            foreach (string filepath in uniqueExPath)
            {
                FileDetails detailsPath = new FileDetails(Environment.ExpandEnvironmentVariables(filepath), true);
                XmlElement fileProperty = m_xmlData.CreateElement("File");
                fileUtils.AddFileInfoToXML(detailsPath, fileProperty);
                fileInfo.AppendChild(fileProperty);
            }
            propertyNode.AppendChild(fileInfo);
        }

        /// <summary>
        /// The element name is the event's Operation. ProcessDeletion adds DeletionTime and
        /// ProcessModification adds ModificationTime, both taken from EventTime; other operations
        /// carry only CreationTime. Operation must be a valid XML name.
        /// </summary>
        private static void AddDetailsToXml(List<ProcessWatcher.ProcessDetails> procDetails, XmlElement xelement, List<string> uniqueExePath)
        {
            foreach (ProcessWatcher.ProcessDetails detail in procDetails)
            {
                XmlElement processEvent = xelement.OwnerDocument.CreateElement(detail.Operation);
                processEvent.SetAttribute("ProcessName", detail.Process.Name);
                // The invariant culture keeps numbers and times in the same form on every machine.
                processEvent.SetAttribute("PID", detail.Process.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
                processEvent.SetAttribute("ParentPID", detail.Process.ParentProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
                processEvent.SetAttribute("CreationTime", detail.CreationTime.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (detail.Operation.Equals("ProcessDeletion"))
                {
                    processEvent.SetAttribute("DeletionTime", detail.EventTime.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                else if (detail.Operation.Equals("ProcessModification"))
                {
                    processEvent.SetAttribute("ModificationTime", detail.EventTime.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                GeneralUtils.AddNodeAndTextToXml(xelement.OwnerDocument, processEvent, "ExecutablePath", detail.Process.ExecutablePath);
                if (detail.IntegrityLevel != null)
                {
                    GeneralUtils.AddNodeAndTextToXml(xelement.OwnerDocument, processEvent, "IntegrityLevel", detail.IntegrityLevel.Value);
                }
                // The window title is written only when it is not the empty string.
                if (detail.WindowTitle != string.Empty)
                {
                    GeneralUtils.AddNodeAndTextToXml(xelement.OwnerDocument, processEvent, "WindowTitle", detail.WindowTitle);
                }
                xelement.AppendChild(processEvent);

                // Duplicates are removed case-insensitively by lower-casing with the invariant
                // culture. For example, "C:\Windows\Notepad.exe" and "c:\windows\notepad.exe"
                // become one lower-case entry. Null paths are skipped.
                if ((detail.Process.ExecutablePath != null) && (!uniqueExePath.Contains(detail.Process.ExecutablePath.ToLower(System.Globalization.CultureInfo.InvariantCulture))))
                {
                    uniqueExePath.Add(detail.Process.ExecutablePath.ToLower(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// Clears the answers, the document and the cached error text. The watcher is kept until
        /// the next Execute replaces it.
        /// </summary>
        internal override bool CleanUp()
        {
            this.Answers = null;
            m_xmlData = null;
            m_ErrorText=null;
            return true;
        }

    }
}
