//-----------------------------------------------------------------------------
//  Data Collector : DxDiag
//  
//  Runs DxDiag to gather information, and copies the output to a file
//  
//-----------------------------------------------------------------------------
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace IEDiagDLL
{
    /// <summary>
    /// Collector that runs dxdiag /x into a temp XML file and serves the file as the Data section.
    /// Init sets the file path, Execute runs dxdiag, GetLogSectionAsXml reads the file or reports
    /// the errors, and CleanUp or a successful read deletes the file.
    /// </summary>
    internal class DCDxDiag : DataCollector
    {
        /// <summary>
        /// Set only after dxdiag exits with code 0. ReadXmlFile returns null while it is false.
        /// </summary>
        private bool m_executed;
        /// <summary>
        /// Output path under the configured temp directory. dxdiag writes it, ReadXmlFile loads it,
        /// and CleanUp deletes it.
        /// </summary>
        private string m_xmlFile;
        /// <summary>
        /// Messages from the latest Execute. CreateErrorsXml turns them into the Errors section.
        /// </summary>
        private List<string> m_errors;

        public DCDxDiag()
        {
            m_Guid        = new Guid("{47495205-E8FD-4634-9E0B-2D374B0B21C2}");
            m_strName        = @"DxDiag";
            m_strDescription = @"Run DxDiag and gather results";
        }

        /// <summary>
        /// Init must run before Execute, because Execute passes m_xmlFile to dxdiag and the other
        /// methods read it.
        /// </summary>
        internal override bool Init(IEConfig ieConfig)
        {
            m_IEConfig      = ieConfig;
            m_executed      = false;
            m_xmlFile       = ieConfig.GetTempDirectory() + @"\dxdiag.xml";
            m_errors        = new List<string>();

            return true;
        }

        internal override bool Execute()
        {
            // Cleared at the start of each run, so the Errors section reports only the latest
            // attempt.
            m_errors = new List<string>();

            // With %windir% set to C:\Windows, this expands to C:\Windows\system32\dxdiag.exe.
            string m_DxDiagPath = System.Environment.ExpandEnvironmentVariables("%windir%\\system32\\dxdiag.exe");
            string[] processPaths = new string[] {m_DxDiagPath};
            // The path is quoted, so a temp directory containing spaces stays one argument.
            string[] arguments = new string[] { "/x \"" + m_xmlFile + "\"" };
            List<Process> processes;

            try
            {
                // The wait is capped at 300000 ms. A null list is reported as dxdiag not being
                // found, and an exception is recorded with its full text.
                processes = GeneralUtils.LaunchProcesses(processPaths, arguments, 300000); // wait 5 minutes max
                if (null == processes)
                {
                    string strError = @"DxDiag.exe not found.";
                    m_errors.Add(strError);
                    return false;
                }
            }
            catch (Exception e)
            {
                string strError = @"Exception while attempting to run dxdiag.exe:" + '\n' + e.ToString();
                m_errors.Add(strError);
                return false;
            }

            // Only one path was passed in, so the first process is dxdiag.
            Process startedProcess = processes[0];
            // If dxdiag is still running after the wait, it is ended, the handle is released and
            // the run counts as failed, so no partial file is read.
            if (!startedProcess.HasExited)
            {
                startedProcess.Kill();
                startedProcess.Close();
                string strError = @"DxDiag.exe /x did not exit in time.";
                m_errors.Add(strError);
                return false;
            }

            // A nonzero exit code is recorded with its value and fails the run, so ReadXmlFile
            // will not load the file.
            if (0 != startedProcess.ExitCode)
            {
                string strError = @"DxDiag.exe /x did not exit properly:" + '\n' + "Exit code = " + startedProcess.ExitCode;
                m_errors.Add(strError);
                return false;
            }

            m_executed = true;
            return true;
        }

        internal override bool CleanUp()
        {
            if (File.Exists(m_xmlFile))
                File.Delete(m_xmlFile);

            return true;
        }

        internal override IEDiagLogSectionType[] GetLogSectionTypesAvailable()
        {
            // Errors is offered alongside Data so that failures appear in the log even when no XML
            // was produced.
            IEDiagLogSectionType[] res = {IEDiagLogSectionType.Data, IEDiagLogSectionType.Errors};
            return res;
        }

        internal override XmlDocument GetLogSectionAsXml(IEDiagLogSectionType logSectionType)
        {
            switch (logSectionType)
            {
                case IEDiagLogSectionType.Data:
                    return ReadXmlFile();

                case IEDiagLogSectionType.Errors:
                    return CreateErrorsXml();

                default:
                    return base.GetLogSectionAsXml(logSectionType);
            }
        }

        /// <summary>
        /// Returns null if dxdiag did not succeed, if the file is missing, or if loading throws.
        /// After a successful load it calls CleanUp, which deletes the file, so a second call finds
        /// no file and returns null.
        /// </summary>
        internal XmlDocument ReadXmlFile()
        {
            if (false == m_executed)
            {
                return null;
            }

            if (false == File.Exists(m_xmlFile))
            {
                return null;
            }

            try
            {
                XmlDocument dxDiagResults = new XmlDocument();
                // With no resolver, Load does not fetch external resources such as a DTD
                // referenced by the file.
                dxDiagResults.XmlResolver = null;
                dxDiagResults.Load(m_xmlFile);
                CleanUp();
                return dxDiagResults;
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal XmlDocument CreateErrorsXml()
        {
            // No errors yields null rather than an empty document.
            if (0 == m_errors.Count)
            {
                return null;
            }

            XmlDocument errorsXml = new XmlDocument();
            // The root is DCDxDiagErrors with one Error child per message, so two recorded
            // messages produce two Error elements in the order they were added.
            errorsXml.LoadXml("<?xml version=\"1.0\" ?>\n<DCDxDiagErrors></DCDxDiagErrors>");

            foreach (string error in m_errors)
            {
                XmlElement errorElement = errorsXml.CreateElement("Error");
                XmlText errorTextNode = errorsXml.CreateTextNode(error);
                errorElement.AppendChild(errorTextNode);
                errorsXml.DocumentElement.AppendChild(errorElement);
            }

            return errorsXml;
        }
    }
}
