/*
 * Copies setup and branding logs into %temp% and records every expected log that could not be
 * copied. Execute resets state, copies the common list plus one OS-specific list, and then appends
 * the NonExistingFiles list to the XML. Init must run first because it creates the external file
 * list that Execute clears. CleanUp deletes the copies exposed through ExternalFiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace IEDiagDLL
{
    internal class DCSetupInformation : DataCollector
    {
        /// <summary>
        /// Matches the root element Execute loads, so AddLogToXml finds the root instead of
        /// creating a node.
        /// </summary>
        public const string xmlNodeName = "SetupInformation";

        /// <summary>
        /// Temp copies made by the last Execute. CleanUp deletes them.
        /// </summary>
        private List<FileInfo> m_externalFiles;

        /// <summary>
        /// Starts empty from the constructor and is replaced by a new document in each Execute.
        /// </summary>
        private XmlDocument m_xmlData;

        public XmlDocument DataAsXml
        {
            get { return m_xmlData; }
        }

        public DCSetupInformation()
        {
            m_Guid = new Guid("{425367D9-B05E-4bf1-815B-C41502A3C2B1}");
            m_strName = @"Set-up Information";
            m_strDescription = @"Gather IE set up logs";
            m_xmlData = new XmlDocument();
        }

        /// <summary>
        /// Paths that were missing or failed to copy. Rebuilt in each Execute and written out by
        /// AddLogToXml.
        /// </summary>
        List<FileInfo> m_nonExistingLogFiles;


        private static readonly string[] m_logPathsCommon = { @"%windir%\ie8_main.log",
                                                              @"%windir%\ie7_main.log",
                                                              @"%windir%\ie8.log",
                                                              @"%windir%\ie7.log",
                                                              @"%windir%\WindowsUpdate.log",
                                                              @"%windir%\panther\unattend.xml",
                                                              @"%windir%\panther\miglog.xml",
                                                              @"%windir%\Logs\CBS\CBS.log",
                                                              @"%windir%\Logs\CBS\CBS.persist.log",
                                                              @"%ProgramFiles%\Internet Explorer\signup\install.ins",
                                                              @"%ProgramFiles%\Internet Explorer\Custom\install.ins",
                                                              @"%ProgramFiles(x86)%\Internet Explorer\signup\install.ins",
                                                              @"%ProgramFiles(x86)%\Internet Explorer\Custom\install.ins"
        };

        private static readonly string[] m_logPathsForXP = { @"%appdata%\microsoft\Internet Explorer\brndlog.txt" };
        private static readonly string[] m_logPathsForOthers = { @"%userprofile%\appdata\local\microsoft\Internet Explorer\brndlog.txt" };

        /// <summary>
        /// After Execute loads the SetupInformation root, the lookup returns the root itself, so
        /// NonExistingFiles becomes its child. The else branch needs an existing DocumentElement to
        /// append to.
        /// </summary>
        private void AddLogToXml()
        {
            XmlNodeList list = m_xmlData.GetElementsByTagName(xmlNodeName);

            XmlNode nodeSetupInformation;

            if (list.Count > 0)
                nodeSetupInformation = list[0];
            else
            {
                nodeSetupInformation = m_xmlData.CreateElement(xmlNodeName);
                m_xmlData.DocumentElement.AppendChild(nodeSetupInformation);
            }

            // The NonExistingFiles element is added even when the list is empty.
            XmlElement nonExistingFilesNode = m_xmlData.CreateElement("NonExistingFiles");
            foreach (FileInfo f in m_nonExistingLogFiles)
            {
                GeneralUtils.AddNodeAndTextToXml(m_xmlData, nonExistingFilesNode, "FileName", f.FullName);
            }
            nodeSetupInformation.AppendChild(nonExistingFilesNode);
        }

        private void CopyFileToTempDirectory(FileInfo fileToCopy)
        {
            string path = String.Empty;
            string logName = String.Empty;

            try
            {
                //build destination path
                path        = @"%temp%\";
                // Backslashes, slashes and colons become underscores, so c:\windows\ie8.log is
                // copied to %temp%\c__windows_ie8.log.
                logName     = fileToCopy.FullName.Replace('\\', '_').Replace('/', '_');
                logName     = logName.Replace(':', '_');
                path        = path + logName;
                path        = Environment.ExpandEnvironmentVariables(path);

                // Overwrite is allowed, so a copy left in %temp% by an earlier run is replaced.
                File.Copy(fileToCopy.FullName, path, true);
                m_externalFiles.Add(new FileInfo(path));
            }
            catch(Exception)
            {
                // A copy that throws is reported the same way as a file that does not exist.
                m_nonExistingLogFiles.Add(fileToCopy);
            }
        }

        private void getFiles(string[] listOfLogPaths)
        {
            foreach (string name in listOfLogPaths)
            {
                // Existence is checked after expansion, so the reported FileName is the expanded
                // path.
                string path = Environment.ExpandEnvironmentVariables(name);
                if (File.Exists(path))
                {
                    CopyFileToTempDirectory(new FileInfo(path));
                }
                else
                {
                    m_nonExistingLogFiles.Add(new FileInfo(path));
                }
            }
        }

        internal override IEnumerable<FileInfo> ExternalFiles
        {
            get { return m_externalFiles; }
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
                    return DataAsXml;

                default:
                    return base.GetLogSectionAsXml(logSectionType);
            }
        }

        internal override bool Init(IEConfig ieConfig)
        {
            m_IEConfig = ieConfig;
            m_externalFiles = new List<FileInfo>();

            return true;
        }

        internal override bool CleanUp()
        {
            // A file it cannot delete makes it return false, after it has tried the later files.
            bool fDeleted = true;
            // If Execute has not run, the list is empty and this returns true.
            foreach (FileInfo file in m_externalFiles)
            {
                try
                {
                    file.Delete();
                }
                catch (Exception)
                {
                    fDeleted = false;
                }
            }

            return fDeleted;
        }


        internal override bool Execute()
        {
            m_externalFiles.Clear();
            m_xmlData = new XmlDocument();

            // A new XmlDocument has no root element, so this condition holds and the
            // SetupInformation root is loaded on every run.
            if (m_xmlData.DocumentElement == null)
            {
                m_xmlData.LoadXml("<?xml version=\"1.0\" ?>\n<SetupInformation></SetupInformation>");
            }

            m_nonExistingLogFiles = new List<FileInfo>();
            getFiles(m_logPathsCommon);

            // XP and Server 2003 keep brndlog.txt under %appdata%, and other systems keep it under
            // %userprofile%\appdata\local. Only one of the two lists is read.
            if (m_IEConfig.OSSKU == IEConfig.SKU_WINDOWSXP || m_IEConfig.OSSKU == IEConfig.SKU_WINDOWSSERVER2K3)
            {
                getFiles(m_logPathsForXP);
            }
            else
            {
                getFiles(m_logPathsForOthers);
            }

            AddLogToXml();
            return true;
        }
    }
}
