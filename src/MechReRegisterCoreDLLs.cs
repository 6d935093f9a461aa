/*
 * Re-registers a set of Internet Explorer and shell DLLs by running regsvr32 silently on each one,
 * then reports the run log and current file details as XML. Init creates the log and the two file
 * lists and must come before Execute. Execute clears them, BuildListOfCoreDLLs fills them from
 * fixed IEProxy paths and a DLL name list in an embedded resource, and RegisterCoreDLLs starts one
 * regsvr32 process per file, waiting up to 30 seconds each and writing every outcome to m_Log. For
 * the Data section, GetLogSectionAsXml wraps m_Log and the FileUtils details of both lists into
 * one document.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Globalization;

using Microsoft.Win32;


namespace IEDiagDLL
{
    /// <summary>
    /// This class handles re-registering core shell32, ieframe, and mshtml dlls
    /// </summary>
    /// <remarks>
    /// The register function (RegisterCoreDLLs) must come before any cleanup/fileupdate stuff for those files 
    /// (regular or ZAP handler), so that it has time to run to completion or close on itself before we collect 
    /// FS information on the file (since it's going to change for the duration of registration)
    /// </remarks>
    class MechReRegisterCoreDLLs : Mechanic
    {
        #region Private Members

        /// <summary>
        /// Reused for every report; GetXMLReport replaces its content with LoadXml each time, so an
        /// earlier report is discarded.
        /// </summary>
        private XmlDocument m_xmlDoc;
        /// <summary>
        /// Files for the first registration pass: the System32 copies on a 32-bit configuration,
        /// the SysWOW64 and Program Files (x86) copies on any other.
        /// </summary>
        private List<FileDetails> m_IECoreDLLs32;
        /// <summary>
        /// Files for the second pass, which RegisterCoreDLLs runs only on 64-bit configurations.
        /// </summary>
        private List<FileDetails> m_IECoreDLLs64;
        /// <summary>
        /// Text record of each registration attempt; whether it is empty decides if GetXMLReport
        /// returns a document.
        /// </summary>
        private StringBuilder m_Log;

        #endregion

        #region Constructors

        public MechReRegisterCoreDLLs()
        {
            m_Guid = new Guid("{9E35AB74-0C83-43bf-9189-5F98EF9A95C8}");
            m_strName = "Re-Register DLLs";
            m_strDescription = "Re-Register Core IE DLLs (can take several minutes)";
            m_xmlDoc = new XmlDocument();
        }
        #endregion


        #region Private Functions

        /// <summary>
        /// Reads resource file for the names of the core DLLs to be registered, verifies existance and inserts into local variables
        /// </summary>
        /// <returns></returns>
        private bool BuildListOfCoreDLLs()
        {
            string fileAndPath = "";
            string fileAndPath32 = "";

            // IEProxy only exists in Program Files directory
            if (m_IEConfig.ArchitectureBitness == 32)
            {
                // On a 32-bit configuration %ProgramFiles% is the IEProxy location for the first
                // pass; any other bitness takes the (x86) folder.
                fileAndPath = Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\Internet Explorer\IEProxy.dll");

                if (File.Exists(fileAndPath))
                {
                    m_IECoreDLLs32.Add(new FileDetails(fileAndPath, true));
                }
            }
            else
            {
                fileAndPath = Environment.ExpandEnvironmentVariables(@"%ProgramFiles(x86)%\Internet Explorer\IEProxy.dll");

                if (File.Exists(fileAndPath))
                {
                    m_IECoreDLLs32.Add(new FileDetails(fileAndPath, true));
                }
            }

            // This %ProgramFiles% path is added to the second-pass list whatever the bitness; it
            // is registered only when the configuration is 64-bit.
            fileAndPath32 = Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\Internet Explorer\IEProxy.dll");

            if (File.Exists(fileAndPath32))
            {
                m_IECoreDLLs64.Add(new FileDetails(fileAndPath32, true));
            }

            Assembly thisAssm = Assembly.GetExecutingAssembly();

            // A missing resource makes the method return false, which Execute logs as a failure;
            // IEProxy entries added above stay in the lists.
            Stream resStream = thisAssm.GetManifestResourceStream("IEDiagDLL.resources.CoreFilesToReRegister.resources");

            if (resStream == null)
            {
                return false;
            }

            ResourceReader resReader = new ResourceReader(resStream);
            // Each entry's value is cast to string and taken as a bare file name to be joined to a
            // system directory.
            IDictionaryEnumerator enumerator = resReader.GetEnumerator();

            // NOTE: Keys are enumerated in the order they are specified within the resource FILE
            while (enumerator.MoveNext())
            {
                // Under %SystemRoot%\System32, or %SystemRoot%\SysWOW64 on 64 bit machines
                if (32 == m_IEConfig.ArchitectureBitness)
                {
                    // Example: for a value of mshtml.dll with %SystemRoot% = C:\Windows, a 32-bit
                    // configuration adds C:\Windows\System32\mshtml.dll to the first-pass list,
                    // while a 64-bit one adds C:\Windows\SysWOW64\mshtml.dll to it and
                    // C:\Windows\System32\mshtml.dll to the second-pass list. Any bitness other
                    // than 32 takes the SysWOW64 branch.
                    fileAndPath = System.Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\" + (string)enumerator.Value);
                }
                else
                {
                    fileAndPath = System.Environment.ExpandEnvironmentVariables(@"%SystemRoot%\SysWOW64\" + (string)enumerator.Value);
                }

                // Add only if accessible (ie. doesn't show up)
                if (File.Exists(fileAndPath))
                {
                    // A name with no file at the built path is skipped without logging, so the
                    // lists can be shorter than the resource.
                    m_IECoreDLLs32.Add(new FileDetails(fileAndPath, true));
                }

                if (64 == m_IEConfig.ArchitectureBitness)
                {
                    fileAndPath32 = System.Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\" + (string)enumerator.Value);

                    if (File.Exists(fileAndPath32))
                    {
                        m_IECoreDLLs64.Add(new FileDetails(fileAndPath32, true));
                    }
                }
            }

            resReader.Close();

            return true;
        }

        /// <summary>
        /// Re-Registers specified core IE DLLs. If 64bit machine, will also reg 32bit versions
        /// </summary>
        private bool RegisterCoreDLLs()
        {
            Process process;
            string regSvr32;
            string regSvr32Args = "";
            // Per-process wait in milliseconds (30 seconds); a run over n DLLs can take up to n ×
            // 30 s, e.g. 10 DLLs up to 5 minutes.
            const int processTimeout = 30000;

            // Register from system32
            regSvr32 = System.Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\regsvr32.exe");

            // Both passes use this one regsvr32 from System32; if it is missing, nothing is
            // registered and false is returned, with only the log line to record it.
            if (!File.Exists(regSvr32))
            {
                m_Log.AppendLine("Failed to create RegSvr32 command line (" + (regSvr32.Length > 0 ? regSvr32 : "NULL") + ")");
                return false;
            }

            foreach (FileDetails file in m_IECoreDLLs32)
            {
                try
                {
                    // /s runs regsvr32 silently so no message box waits for a user, and the quotes
                    // keep paths with spaces whole. The leading space keeps log lines readable,
                    // e.g. C:\Windows\System32\regsvr32.exe /s "C:\Windows\System32\mshtml.dll"
                    // SUCCEEDED.
                    regSvr32Args = string.Format(CultureInfo.InvariantCulture, " /s \"{0}\"", file.FileNameFullPath);

                    if (regSvr32Args.Length == 0)
                    {
                        m_Log.AppendLine("Failed to build command line for RegSvr32 (" + regSvr32Args + ")");
                        continue;
                    }

                    // Status text is sent before the start attempt, so it also appears for a file
                    // whose process then fails to start.
                    StatusUpdate("Registering " + file.FileNameFullPath);
                    process = System.Diagnostics.Process.Start(regSvr32, regSvr32Args);
                }
                catch (System.ComponentModel.Win32Exception e)
                {
                    // Win32Exception derives from SystemException, so this catch must stay ahead
                    // of the SystemException one to be reached; both log the failure and move to
                    // the next file without touching process.
                    m_Log.AppendLine(regSvr32 + regSvr32Args + " WIN32 EXCEPTION");
                    m_Log.AppendLine(e.Message);
                    continue;
                }
                catch (System.SystemException e)
                {
                    m_Log.AppendLine(regSvr32 + regSvr32Args + " SYSTEM EXCEPTION");
                    m_Log.AppendLine(e.Message);
                    continue;
                }

                // WaitForExit is true only if the process ended within the timeout. SUCCEEDED
                // means it exited in time with exit code 0.
                if (process.WaitForExit(processTimeout))
                {
                    // Exit code 0 is logged as SUCCEEDED; any other code is logged as FAILED with
                    // the code written in invariant-culture digits.
                    m_Log.AppendLine(regSvr32 + regSvr32Args + (process.ExitCode == 0 ? " SUCCEEDED" : " FAILED (Exit Code:" + process.ExitCode.ToString(CultureInfo.InvariantCulture) + ")"));
                }
                else
                {
                    if (!process.HasExited)
                    {
                        // A process still running after the timeout is killed so the next file is
                        // not held up; one that ended between the timeout and this check has its
                        // exit code logged instead.
                        process.Kill();
                        m_Log.AppendLine(regSvr32 + regSvr32Args + " TIMED OUT (Has been killed)");
                    }
                    else
                    {
                        m_Log.AppendLine(regSvr32 + regSvr32Args + " TIMED OUT (Exit Code:" + process.ExitCode.ToString(CultureInfo.InvariantCulture) + ")");
                    }
                }

                // Releases the process handle each iteration; reached only after a successful
                // start, because both catches continue before it.
                process.Close();
            }

            // On 64 bit machines also register the DLLs found under system32
            if (64 == m_IEConfig.ArchitectureBitness)
            {
                // Repeats the first pass for the second-pass list with the same regsvr32, timeout,
                // kill and logging rules.
                foreach (FileDetails file in m_IECoreDLLs64)
                {
                    try
                    {
                        regSvr32Args = string.Format(CultureInfo.InvariantCulture, " /s \"{0}\"", file.FileNameFullPath);

                        if (regSvr32Args.Length == 0)
                        {
                            m_Log.AppendLine("Failed to build command line for RegSvr32 (" + regSvr32Args + ")");
                            continue;
                        }

                        StatusUpdate("Registering " + file.FileNameFullPath);
                        process = System.Diagnostics.Process.Start(regSvr32, regSvr32Args);
                    }
                    catch (System.ComponentModel.Win32Exception e)
                    {
                        m_Log.AppendLine(regSvr32 + regSvr32Args + " WIN32 EXCEPTION");
                        m_Log.AppendLine(e.Message);
                        continue;
                    }
                    catch (System.SystemException e)
                    {
                        m_Log.AppendLine(regSvr32 + regSvr32Args + " SYSTEM EXCEPTION");
                        m_Log.AppendLine(e.Message);
                        continue;
                    }

                    if (process.WaitForExit(processTimeout))
                    {
                        m_Log.AppendLine(regSvr32 + regSvr32Args + (process.ExitCode == 0 ? " SUCCEEDED" : " FAILED (Exit Code:" + process.ExitCode.ToString(CultureInfo.InvariantCulture) + ")"));
                    }
                    else
                    {
                        if (!process.HasExited)
                        {
                            process.Kill();
                            m_Log.AppendLine(regSvr32 + regSvr32Args + " TIMED OUT (Has been killed)");
                        }
                        else
                        {
                            m_Log.AppendLine(regSvr32 + regSvr32Args + " TIMED OUT (Exit Code:" + process.ExitCode.ToString(CultureInfo.InvariantCulture) + ")");
                        }
                    }

                    process.Close();
                }
            }

            // True once both passes ran, however many registrations failed; per-file results are
            // only in m_Log.
            return true;
        }

        #endregion
        #region Tool Specific

        internal override bool Init(IEConfig ieConfig)
        {
            m_IEConfig = ieConfig;

            // The log and both lists are created here, not in the constructor, and Execute and
            // GetXMLReport use them without null checks.
            m_Log = new StringBuilder();

            m_IECoreDLLs32 = new List<FileDetails>();
            m_IECoreDLLs64 = new List<FileDetails>(); ;

            return true;
        }

        internal override bool Execute()
        {
            // Clearing the log and both lists first makes each run start fresh, so a repeated
            // Execute neither keeps the old log nor registers files twice.
            if (m_Log.Length > 0)
            {
                m_Log.Remove(0, m_Log.Length);
            }

            if (m_IECoreDLLs32.Count > 0)
            {
                m_IECoreDLLs32.Clear();
            }

            if (m_IECoreDLLs64.Count > 0)
            {
                m_IECoreDLLs64.Clear();
            }

            // On failure registration is skipped entirely, and the log holds only this message.
            if (!BuildListOfCoreDLLs())
            {
                m_Log.AppendLine("Failed to build list of core DLLs");
                return false;
            }

            // The result is not checked; Execute returns true even when regsvr32 was missing, and
            // the outcome is left in m_Log.
            RegisterCoreDLLs();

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

        private XmlDocument GetXMLReport()
        {
            // An empty log means no registration was attempted since Init, and the method returns
            // null instead of an empty document.
            if (m_Log.Length == 0)
            {
                return null;
            }

            // Setup Document root and settings
            m_xmlDoc.LoadXml(
                "<?xml version=\"1.0\" ?>\n" +
                "<ReRegisterCoreDLLs>\n" +
                "</ReRegisterCoreDLLs>\n");

            // Execution Section
            XmlNode xmlExecNode = m_xmlDoc.CreateElement("ExecutionLog");
            // The log text goes into an ExecutionLog > Log node through
            // GeneralUtils.AddNodeAndCDataToXml, and ExecutionLog is appended to the root after it
            // is filled.
            GeneralUtils.AddNodeAndCDataToXml(m_xmlDoc, xmlExecNode, "Log", m_Log.ToString());
            m_xmlDoc.DocumentElement.AppendChild(xmlExecNode);

            // Core Files Updated Section: 32bit AND 64 bit (if applicable)
            // Gets prop's then transfers inner document into this tools document
            FileUtils fu = new FileUtils();

            // File details are read at report time, after registration has finished; both lists
            // feed the same FileUtils instance, whose FileInformationAsXml document supplies the
            // node imported below.
            fu.GetFileDetails(m_IECoreDLLs32);
            fu.GetFileDetails(m_IECoreDLLs64);


            // ImportNode with deep = true copies the element and its whole subtree into m_xmlDoc;
            // a node owned by another XmlDocument cannot be appended directly.
            XmlNode xmlCoreFilesUpdatedNode = m_xmlDoc.ImportNode(fu.FileInformationAsXml.DocumentElement, true);

            m_xmlDoc.DocumentElement.AppendChild(xmlCoreFilesUpdatedNode);

            return m_xmlDoc;
        }

        #endregion
    }
}
