/*
 * Drives a diagnostics session. Initialize builds the configuration and runs the
 * system-information collector. It then creates, by reflection, each class deriving directly from
 * one of the four tool base classes, keeping the ones that are enabled and initialize successfully
 * in GUID-keyed collections alongside descriptor lists for callers. Callers pass descriptors back
 * to RunIEDiagTool, StopIEDiagTool or LaunchCaptureTools, which record exceptions per tool and
 * gather the files tools report. SaveLogFile then writes one XML document of every tool's log
 * sections plus the run list and exceptions, optionally compressed or bundled into a CAB with the
 * gathered files.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using System.IO;

namespace IEDiagDLL
{
    /// <summary>
    /// Carries the engine's status text to StatusUpdate subscribers. For tool messages the text is
    /// the last engine status with the tool's text appended.
    /// </summary>
    internal class IEDiagEngineStatusEventArgs : System.EventArgs
    {
        private string m_strStatusText;

        public IEDiagEngineStatusEventArgs(string strStatus)
        {
            this.m_strStatusText = strStatus;
        }

        public string Status
        {
            get
            {
                return this.m_strStatusText;
            }
        }
    }

    internal class IEDiagEngine
    {
        #region member variables
        //List of Data collector Tools
        private List<DataCollectorDetails> m_arrDataCollectorDetails;

        //List of Trouble shooter Tools
        private List<TroubleShooterDetails> m_arrTroubleShooterDetails;

        //List of Mechanic Tools
        private List<MechanicDetails> m_arrMechanicDetails;

        //List of CaptureTools
        private List<CaptureDetails> m_arrCaptureDetails;

        /// <summary>
        /// The runnable tool objects, keyed by ID. The details lists above hold matching
        /// descriptors in discovery order, and the run and stop methods map a descriptor back to
        /// its tool through these.
        /// </summary>
        private DataCollectorCollection m_DataCollectors;
        private TroubleShooterCollection m_TroubleShooters;
        private MechanicCollection m_Mechanics;
        private CapturesCollection m_Captures;
        /// <summary>
        /// Created with a reference to this engine; LaunchCaptureTools hands it the capture tools
        /// to drive.
        /// </summary>
        private CaptureManager m_CaptureManager;

        /// <summary>
        /// Read only inside Initialize, so changing one afterwards has no effect on tools already
        /// loaded or skipped.
        /// </summary>
        internal bool m_fIncludeDataCollectors;
        internal bool m_fIncludeTroubleShooters;
        internal bool m_fIncludeMechanics;
        internal bool m_fIncludeCaptures;

        /// <summary>
        /// The system-information collector, built and executed before any other tool and kept
        /// apart from m_DataCollectors. SysInfo and the XML log read it, so both need Initialize to
        /// have run.
        /// </summary>
        private DCSysInfo m_sysInfo;

        /// <summary>
        /// PRESERVE_XML_WHITESPACE makes SaveXml use doc.Save rather than an unformatted writer.
        /// CAPTURE_ENGINE_LOGGING decides whether the Engine element goes into the log.
        /// </summary>
        private static bool PRESERVE_XML_WHITESPACE = true;
        private static bool CAPTURE_ENGINE_LOGGING = true;
        #endregion member variables

        private IEConfig m_IEConfig;

        /// <summary>
        /// Exceptions caught while running or stopping each tool, keyed by the details object
        /// passed in. IEToolDetails does not override equality, so two details objects for the same
        /// tool get separate entries.
        /// </summary>
        private Dictionary<IEToolDetails, List<Exception>> m_toolExceptions;
        /// <summary>
        /// Every tool passed to RunIEDiagTool since the last SaveLogFile. Each tool is added before
        /// its run, so failed runs are listed too, and SaveLogFile clears the list.
        /// </summary>
        private List<IEToolDetails> m_toolsRun;
        /// <summary>
        /// Files reported by tools after a successful RunIEDiagTool, plus any added through
        /// AddLogFile. Paths that differ only in case are kept once.
        /// </summary>
        private List<FileInfo> m_logFileList;
        private List<FileInfo> m_logCaptureFileList; // files which should be cleaned up/deleted by the capture tool

        /// <summary>
        /// The last text sent through FireStatusEvent; AppendSubStatus prefixes tool messages with
        /// it.
        /// </summary>
        private string m_strCurrentStatus = "";

        internal IEConfig IEConfig
        {
            get { return m_IEConfig; }
        }

        public event EventHandler<IEDiagEngineStatusEventArgs> StatusUpdate;

        /// <summary>
        /// Only allocates empty containers and turns every include flag on; no tool exists until
        /// Initialize runs.
        /// </summary>
        public IEDiagEngine()
        {
            //Make sure we know how to find the individual tool objects
            m_DataCollectors = new DataCollectorCollection();
            m_TroubleShooters = new TroubleShooterCollection();
            m_Mechanics = new MechanicCollection();
            m_Captures = new CapturesCollection();
            m_CaptureManager = new CaptureManager(this);

            //Make sure that we keep track of what claims we filled
            m_arrDataCollectorDetails = new List<DataCollectorDetails>();
            m_arrTroubleShooterDetails = new List<TroubleShooterDetails>();
            m_arrMechanicDetails = new List<MechanicDetails>();
            m_arrCaptureDetails = new List<CaptureDetails>();

            m_toolExceptions = new Dictionary<IEToolDetails, List<Exception>>();
            m_toolsRun = new List<IEToolDetails>();

            m_fIncludeDataCollectors = true;
            m_fIncludeTroubleShooters = true;
            m_fIncludeMechanics = true;
            m_fIncludeCaptures = true;

            m_strCurrentStatus = "IEDiagEngine Created";

            m_logFileList = new List<FileInfo>();
            m_logCaptureFileList = new List<FileInfo>();
        }

        public bool Initialize()
        {
            m_strCurrentStatus = "IEDiagEngine Initializing...";
            //First let's load the configuration
            m_IEConfig = new IEConfig();

            //Let's install the tools in our collection - first get the System Information tool to pass to the others during initialization
            m_sysInfo = new DCSysInfo();
            // Execute runs only when Init succeeds, but the collector is stored either way, so
            // SysInfo still reads this same object after a failed Init.
            if (m_sysInfo.Init(m_IEConfig))
                m_sysInfo.Execute();

            //Get all the types of tools
            Assembly iedDLLAssembly = Assembly.GetAssembly(GetType());
            Type[] iedDLLTypes = iedDLLAssembly.GetTypes();

            // Only types whose immediate base type is one of the four tool classes are picked up;
            // a class two levels down, or a base class itself, is not created. CreateInstance
            // needs a public parameterless constructor on each such type.
            foreach (Type iedDLLType in iedDLLTypes)
            {
                if (iedDLLType.BaseType != null)
                {
                    if ((iedDLLType.BaseType.FullName == "IEDiagDLL.DataCollector") && (m_fIncludeDataCollectors))
                    {
                        DataCollector dataCollector = (DataCollector)iedDLLAssembly.CreateInstance(iedDLLType.FullName);
                        // If DCSysInfo turns up here it is skipped, because m_sysInfo already
                        // holds the instance that was initialized and executed above; the instance
                        // created on this line is dropped.
                        if (!(dataCollector is DCSysInfo) && dataCollector.Enabled)
                        {
                            if (dataCollector.Init(m_IEConfig))
                            {
                                dataCollector.ToolStatusUpdate += AppendSubStatus;
                                // Added only after Init succeeds. A duplicate ID makes Add throw,
                                // which leaves Initialize before it reaches its final status.
                                m_DataCollectors.Add(dataCollector);
                                m_arrDataCollectorDetails.Add(new DataCollectorDetails(dataCollector.ID, dataCollector.Name , dataCollector.Description, dataCollector.IsHidden, IEDiagToolType.DataCollector));
                            }
                        }

                    }
                    if ((iedDLLType.BaseType.FullName == "IEDiagDLL.TroubleShooter") && (m_fIncludeTroubleShooters))
                    {
                        TroubleShooter troubleShooter = (TroubleShooter)iedDLLAssembly.CreateInstance(iedDLLType.FullName);
                        if (troubleShooter.Enabled)
                        {
                            if (troubleShooter.Init(m_IEConfig))
                            {
                                troubleShooter.ToolStatusUpdate += AppendSubStatus;
                                m_TroubleShooters.Add(troubleShooter);
                                // The details always record one wizard page.
                                m_arrTroubleShooterDetails.Add(new TroubleShooterDetails(1, troubleShooter.ID, troubleShooter.Name, troubleShooter.Description, troubleShooter.IsHidden, IEDiagToolType.TroubleShooter));
                            }
                        }
                    }

                    if ((iedDLLType.BaseType.FullName == "IEDiagDLL.Mechanic") && (m_fIncludeMechanics))
                    {
                        Mechanic mechanic = (Mechanic)iedDLLAssembly.CreateInstance(iedDLLType.FullName);
                        if (mechanic.Enabled && mechanic.Init(m_IEConfig))
                        {
                            mechanic.ToolStatusUpdate += AppendSubStatus;
                            m_Mechanics.Add(mechanic);
                            m_arrMechanicDetails.Add(new MechanicDetails(mechanic.ID, mechanic.Name, mechanic.Description, mechanic.IsHidden, IEDiagToolType.Mechanic));
                        }
                    }

                    if ((iedDLLType.BaseType.FullName == "IEDiagDLL.CaptureTool") && (m_fIncludeCaptures))
                    {
                        CaptureTool captureTool = (CaptureTool)iedDLLAssembly.CreateInstance(iedDLLType.FullName);
                        if (captureTool.Enabled && captureTool.Init(m_IEConfig))
                        {
                            captureTool.ToolStatusUpdate += AppendSubStatus;
                            m_Captures.Add(captureTool);
                            m_arrCaptureDetails.Add(new CaptureDetails(captureTool.ID, captureTool.Name, captureTool.Description, captureTool.IsHidden, IEDiagToolType.CaptureTool));
                        }
                    }
                }

            }
            // Returns true whether or not any tool loaded; a tool whose Init fails is simply left
            // out of both its collection and its details list.
            m_strCurrentStatus = "IEDiagEngine Initialized";
            return (true);
        }

        /// <summary>
        /// Stores the text first, so tool messages that arrive later through AppendSubStatus are
        /// shown after it.
        /// </summary>
        public void FireStatusEvent(string strStatus)
        {
            m_strCurrentStatus = strStatus;
            if (StatusUpdate != null)
                StatusUpdate(this, new IEDiagEngineStatusEventArgs(m_strCurrentStatus));
        }

        /// <summary>
        /// For example, after "Running Tool [X]" a tool status "step 2" is raised as "Running Tool
        /// [X] step 2". The stored status itself is not changed.
        /// </summary>
        private void AppendSubStatus(object sender, IEDiagToolStatusUpdate toolStatus)
        {
            if (StatusUpdate != null)
                StatusUpdate(this, new IEDiagEngineStatusEventArgs(m_strCurrentStatus+" "+toolStatus.Status));
        }

        public Dictionary<String, String> SysInfo
        {
            // Returns a copy, so callers can change it without touching the collector's
            // dictionary.
            get { return new Dictionary<String, String>(this.m_sysInfo.SystemInformation); }
        }

        /// <summary>
        /// These return the live lists in discovery order; they hold the descriptors that callers
        /// hand back to the Run, Stop and Launch methods.
        /// </summary>
        internal IEnumerable<DataCollectorDetails> GetDataCollectors()
        {
            return m_arrDataCollectorDetails;
        }

        internal IEnumerable<TroubleShooterDetails> GetTroubleShooters()
        {
            return m_arrTroubleShooterDetails;
        }

        internal IEnumerable<MechanicDetails> GetMechanics()
        {
            return m_arrMechanicDetails;
        }

        internal IEnumerable<CaptureDetails> GetCaptures()
        {
            return m_arrCaptureDetails;
        }

        /// <summary>
        /// Only capture tools can be stopped: any other type leaves curTool null and returns false.
        /// On success the tool's files go to m_logCaptureFileList rather than m_logFileList.
        /// </summary>
        public bool StopIEDiagTool(IEToolDetails tool)
        {
            bool toolRun = false;
            IEDiagTool curTool = null;

            try
            {
                switch (tool.ToolType)
                {
                    case IEDiagToolType.CaptureTool:
                        // The KeyedCollection indexer throws KeyNotFoundException for an unknown
                        // ID. The catch below records that as a tool exception, and the method
                        // returns false.
                        if (m_Captures[tool.ID] != null)
                        {
                            curTool = m_Captures[tool.ID];
                            FireStatusEvent("Stopping Tool [" + curTool.Name + "]");
                        }
                        break;
                    default:
                        break;
                }

                //do the actual run here
                if (curTool != null)
                {
                    toolRun = curTool.Stop();
                    FireStatusEvent("Tool [" + curTool.Name + "] Finished");
                }
            }
            catch (Exception ex)
            {
                //Log any exceptions that happen
                AddToolException(tool, ex);
            }

            // Keep track of files in use by this tool
            if (toolRun)
            {
                // Reached only when Stop returned true, so curTool is set; a throw from Stop
                // leaves toolRun false and no files are added.
                foreach (FileInfo file in curTool.ExternalFiles)
                {
                    AddFile(m_logCaptureFileList, file);
                }
            }

            return (toolRun);
        }

        /// <summary>
        /// Records the request, finds the tool by type and ID, runs Execute and, when it returns
        /// true, registers the tool's reported files for packaging. Returns false when the type is
        /// unknown, the ID is missing, or Execute fails or throws. Exceptions are kept for the
        /// Engine section of the XML log.
        /// </summary>
        public bool RunIEDiagTool(IEToolDetails tool)
        {
            bool toolRun = false;
            m_toolsRun.Add(tool);
            IEDiagTool curTool = null;

            try
            {
                switch (tool.ToolType)
                {
                    case IEDiagToolType.DataCollector:
                        if (m_DataCollectors[tool.ID] != null)
                        {
                            curTool = m_DataCollectors[tool.ID];
                            FireStatusEvent("Please wait; this may take a few minutes: Running Tool ["+curTool.Name+"]");
                        }
                        break;
                    case IEDiagToolType.TroubleShooter:
                        if (m_TroubleShooters[tool.ID] != null)
                        {
                            curTool = m_TroubleShooters[tool.ID];
                            FireStatusEvent("Running Tool [" + curTool.Name + "]");
                        }
                        break;
                    case IEDiagToolType.Mechanic:
                        if (m_Mechanics[tool.ID] != null)
                        {
                            curTool = m_Mechanics[tool.ID];
                            FireStatusEvent("Running Tool [" + curTool.Name + "]");
                        }
                        break;
                    case IEDiagToolType.CaptureTool:
                        if (m_Captures[tool.ID] != null)
                        {
                            curTool = m_Captures[tool.ID];
                            FireStatusEvent("Running Tool [" + curTool.Name + "]");
                        }
                        break;
                    default:
                        break;
                }

                //do the actual run here
                if (curTool != null)
                {
                    toolRun = curTool.Execute();
                    if (tool.ToolType != IEDiagToolType.CaptureTool) // the engine sends a FireStatusEvent separately for the CaptureTools
                        FireStatusEvent("Tool [" + curTool.Name + "] Finished");
                }
            }
            catch (Exception ex)
            {
                //Log any exceptions that happen
                AddToolException(tool, ex);
            }

            // keep track of any files the tool wrote out
            if (toolRun) {
                // curTool is non-null here because toolRun can only be true after Execute ran.
                foreach (FileInfo file in curTool.ExternalFiles) {
                    AddLogFile(file);
                }
            }

            return (toolRun);
        }

        /// <summary>
        /// Resolves each requested ID to a capture tool, then runs CleanUp on every registered
        /// capture tool, requested or not. It then adds the comment capture tool, empties
        /// m_logCaptureFileList and lets the CaptureManager execute. Any exception, including an ID
        /// not in m_Captures, ends the sequence at that step and no finished status is fired.
        /// </summary>
        public void LaunchCaptureTools(List<IEToolDetails> toolsToRun)
        {
            try
            {
                // Add all of the actual captures being used
                List<CaptureTool> captureToolsInUse = new List<CaptureTool>();
                foreach (IEToolDetails detail in toolsToRun)
                {
                    IEDiagTool tool = m_Captures[detail.ID];
                    captureToolsInUse.Add((CaptureTool)tool);
                }

                // Clean up all of the captures which can possibly be used
                foreach (CaptureDetails possibleTool in GetCaptures())
                {
                    IEDiagTool tool = m_Captures[possibleTool.ID];
                    tool.CleanUp(); // Cleanup is where the data should be collected and saved to temporary files which are returned by the getLogSectionAsXml calls.
                }

                // Add the ongoing capture tool
                captureToolsInUse.Add(m_Captures[(new CACommentCaptureTool()).ID]);

                // Clear the log capture filess for the manager, it will repopulate it as the tools run their cleanup (which is hidden by the CaptureManager).
                m_logCaptureFileList.Clear();

                // Run the CaptureManager
                m_CaptureManager.Execute(toolsToRun, captureToolsInUse);

                // Set the last status text, the engine should fire this normally but the CaptureManager shouldn't have to accomodate it
                FireStatusEvent("Tool [Capture Manager] Finished");
            }
            catch (Exception) {
                
            }
        }

        /// <summary>
        /// With XMLCAB, the XML is written raw to %temp%\IEDiag.xml, that file is added to
        /// m_logFileList, and the CAB at filename bundles it with every gathered file. XMLZip and
        /// XMLRaw write only the XML at filename, compressed or not. Any other type writes nothing
        /// and returns false. The result reflects the XML save only, not the CAB step.
        /// </summary>
        public bool SaveLogFile(IEDiagLogType type, String filename)
        {
            bool fSuccess = false;
            String xmlFilename = filename;
            IEDiagLogType xmlType = type;

            if (IEDiagTypes.IsPackagedLog(type))
            {
                if (IEDiagTypes.IsXMLLogType(type))
                {
                    xmlFilename = System.Environment.ExpandEnvironmentVariables(@"%temp%\IEDiag.xml");
                    xmlType = IEDiagLogType.XMLRaw;
                }

                // Added before the XML is written, so the file is already in m_logFileList when
                // the package is built below.
                AddLogFile(new FileInfo(xmlFilename)); // XML file will be added to package
            }

            // Save the raw XML file file...
            if (IEDiagTypes.IsXMLLogType(type))
            {
                fSuccess = SaveLogFileAsXml(xmlFilename, xmlType);
            }
            
            if (IEDiagTypes.IsPackagedLog(type))
            {
                // Create the list of files to bundle over
                List<FileInfo> filesToPackage = new List<FileInfo>();
                filesToPackage.AddRange(m_logFileList); // user files
                filesToPackage.AddRange(m_logCaptureFileList); // captured files

                CompressionUtil.CompressToCab(filesToPackage, filename);
            }

            // Clears the run list so the next log lists only tools run after this save; stored
            // exceptions and gathered files are kept.
            if (m_toolsRun.Count > 0)
                m_toolsRun.Clear();

            return (fSuccess);
        }

        /// <summary>
        /// Builds the root IEDiag with children in a fixed order: Engine, DataCollectors,
        /// TroubleShooters, Mechanics, CaptureTools. A group element is attached only when at least
        /// one tool in it added a section. DataCollectors is the exception: its flag starts true,
        /// so it is always present even if empty.
        /// </summary>
        private bool SaveLogFileAsXml(string filename, IEDiagLogType LogType)
        {
            XmlDocument doc = new XmlDocument();
            XmlDeclaration xmldecl;
            xmldecl = doc.CreateXmlDeclaration("1.0", null, null);
            doc.AppendChild(xmldecl);

            XmlElement elemRoot = doc.CreateElement("IEDiag");
            doc.AppendChild(elemRoot);

            XmlElement elemEngine = doc.CreateElement("Engine");
            XmlElement elemDCs = doc.CreateElement("DataCollectors");
            XmlElement elemTSs = doc.CreateElement("TroubleShooters");
            XmlElement elemMecs = doc.CreateElement("Mechanics");
            XmlElement elemCTs = doc.CreateElement("CaptureTools");

            bool fAddDC = true;
            bool fAddTS = false;
            bool fAddMec = false;
            bool fAddCT = false;

            AddEngineXmlToLog(doc, elemEngine);

            //Save the System Information
            AddToolXmlToLog(m_sysInfo, doc, elemDCs);
            foreach (DataCollector dataCollector in m_DataCollectors)
            {
                if (!(dataCollector is DCSysInfo))
                    fAddDC |= AddToolXmlToLog(dataCollector, doc, elemDCs);
            }

            foreach (TroubleShooter troubleShooter in m_TroubleShooters)
            {
                fAddTS |= AddToolXmlToLog(troubleShooter, doc, elemTSs);
            }

            foreach (Mechanic mechanic in m_Mechanics)
            {
                fAddMec |= AddToolXmlToLog(mechanic, doc, elemMecs);
            }

            foreach (CaptureTool captureTool in m_Captures)
            {
                fAddCT |= AddToolXmlToLog(captureTool, doc, elemCTs);
            }

            if (CAPTURE_ENGINE_LOGGING)
                doc.DocumentElement.AppendChild(elemEngine);

            if (fAddDC)
                doc.DocumentElement.AppendChild(elemDCs);
            if (fAddTS)
                doc.DocumentElement.AppendChild(elemTSs);
            if (fAddMec)
                doc.DocumentElement.AppendChild(elemMecs);
            if (fAddCT)
                doc.DocumentElement.AppendChild(elemCTs);

            return this.SaveXml(doc, filename, LogType);
        }

        /// <summary>
        /// Writes ToolsRun with one Tool element per run request, with the tool type as an
        /// attribute. It then writes ToolExceptions with one Exception element per stored
        /// exception, each naming its tool and giving the message and stack trace.
        /// </summary>
        private void AddEngineXmlToLog(XmlDocument doc, XmlElement parentTag)
        {
            //If we have a list of what tools the user has run, display them
            XmlElement elemToolsRun = doc.CreateElement("ToolsRun");
            foreach (IEToolDetails t in m_toolsRun)
            {
                XmlElement toolNode = GeneralUtils.AddNodeAndTextToXml(doc, elemToolsRun, "Tool", t.Name);
                toolNode.SetAttribute("Type", t.ToolType.ToString());
            }

            //Tell the user of any problems we encountered
            XmlElement elemExceptions = doc.CreateElement("ToolExceptions");
            foreach (IEToolDetails tool in m_toolExceptions.Keys)
            {
                foreach (Exception ex in m_toolExceptions[tool])
                {
                    XmlElement exceptionNode = GeneralUtils.AddNodeAndTextToXml(doc, elemExceptions, "Exception", null);
                    XmlElement toolNode = GeneralUtils.AddNodeAndTextToXml(doc, exceptionNode, "Tool", tool.Name);
                    toolNode.SetAttribute("Type", tool.ToolType.ToString());
                    GeneralUtils.AddNodeAndTextToXml(doc, exceptionNode, "Message", ex.Message);
                    GeneralUtils.AddNodeAndTextToXml(doc, exceptionNode, "StackTrace", ex.StackTrace);
                }
            }

            //Add it all to the document
            parentTag.AppendChild(elemToolsRun);
            parentTag.AppendChild(elemExceptions);
        }

        /// <summary>
        /// Wraps each non-empty section in an element named after the section type and imports the
        /// tool's root element beneath it. For example, a tool returning a document for one section
        /// and null for the rest yields one section element. If every section is null or has no
        /// root, nothing is appended and the result is false.
        /// </summary>
        private bool AddToolXmlToLog(IEDiagTool tool, XmlDocument doc, XmlElement parentTag)
        {
            XmlElement element;
            bool fAdded = false;

            element = doc.CreateElement(tool.ToolType.ToString());
            element.SetAttribute("Name", tool.Name);

            foreach (IEDiagLogSectionType logType in tool.GetLogSectionTypesAvailable())
            {
                XmlElement elemSection = doc.CreateElement(logType.ToString());
                XmlDocument toolDoc = tool.GetLogSectionAsXml(logType);
                if (toolDoc != null)
                {
                    if (toolDoc.DocumentElement != null)
                    {
                        // ImportNode with deep set to true copies the whole subtree into this
                        // document; a node owned by another XmlDocument cannot be appended
                        // directly.
                        XmlNode importedSection = doc.ImportNode(toolDoc.DocumentElement, true);
                        elemSection.AppendChild(importedSection);
                        element.AppendChild(elemSection);
                        fAdded = true;
                    }
                }
            }

            if (fAdded)
            {
                parentTag.AppendChild(element);

                return true;
            }

            return false;
        }

        /// <summary>
        /// For XMLCAB and XMLZip the XML is written to a temp file and compressed to filename. Any
        /// other type is written straight to filename and returns true once saved.
        /// </summary>
        private bool SaveXml(XmlDocument doc, string filename, IEDiagLogType LogType)
        {
            String compressedFilename = filename;
            String tempFilename = filename;

            if ((LogType == IEDiagLogType.XMLCAB) || (LogType == IEDiagLogType.XMLZip))
            {
                //For compressed data, we first save it to a temp XML file and then
                //compress the temp XML file to an external file.
                String TempDirectory = m_IEConfig.GetTempDirectory();
                // Example: "C:\out\log.cab" with TEMP "C:\T" gives "C:\T\log.xml"; the name is
                // taken from the file name alone.
                tempFilename = (TempDirectory + '\\' + Path.GetFileNameWithoutExtension(compressedFilename) + ".xml");
            }

            if (PRESERVE_XML_WHITESPACE)
            {
                doc.Save(tempFilename);
            }
            else
            {
                // Unformatted output in the system default encoding, used only when
                // PRESERVE_XML_WHITESPACE is false.
                using (XmlTextWriter writer = new XmlTextWriter(tempFilename, System.Text.Encoding.Default))
                {
                    writer.Formatting = System.Xml.Formatting.None;
                    doc.Save(writer);
                }
            }

            return ((LogType == IEDiagLogType.XMLCAB) || (LogType == IEDiagLogType.XMLZip)) ? CompressTempFile(tempFilename, filename, LogType) : true;
        }

        /// <summary>
        /// The temp file is deleted only after a successful compression, so a failed attempt leaves
        /// it in the TEMP directory. Any type other than CAB or Zip returns false without touching
        /// the file.
        /// </summary>
        private bool CompressTempFile(string tempFilename, string strCompressedFilename, IEDiagLogType LogType)
        {
            //For compressed data, the temp XML file is compressed to an external file.

            bool fSuccess = false;
            switch (LogType)
            {
                case IEDiagLogType.XMLCAB:
                    fSuccess = CompressionUtil.CompressToCab(tempFilename, strCompressedFilename);
                    break;
                case IEDiagLogType.XMLZip:
                    fSuccess = CompressionUtil.CompressToZip(tempFilename, strCompressedFilename);
                    break;
                default:
                    return false;
            }
            if (fSuccess)
            {
                File.Delete(tempFilename);
            }

            return (fSuccess);
        }

        /// <summary>
        /// Creates the list on first use, or replaces a null one, then appends, so one tool can
        /// collect several exceptions across runs.
        /// </summary>
        private void AddToolException(IEToolDetails tool, Exception e)
        {
            if (m_toolExceptions.ContainsKey(tool))
            {
                if (m_toolExceptions[tool] == null)
                    m_toolExceptions[tool] = new List<Exception>();
            }
            else
            {
                m_toolExceptions.Add(tool, new List<Exception>());
            }
            m_toolExceptions[tool].Add(e);
        }

        public void AddLogFile(FileInfo file)
        {
            AddFile(m_logFileList, file);
        }

        /// <summary>
        /// Compares the ToString path strings case-insensitively with the invariant culture, so
        /// C:\Temp\A.LOG and c:\temp\a.log count as one; the first one added is kept.
        /// </summary>
        private void AddFile(List<FileInfo> logFileList, FileInfo file)
        {
            if (!logFileList.Exists(f => (f.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture) == file.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture))))
            {
                logFileList.Add(file);
            }
        }
    }
}
