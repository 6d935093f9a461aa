//-----------------------------------------------------------------------------
//  Data Collector : IE File Information 
//  
//  
//-----------------------------------------------------------------------------
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Xml;

namespace IEDiagDLL.DataCollectors
{
    /// <summary>
    /// Builds the list of browser files to inspect from an embedded resource chosen by browser and
    /// OS version, then passes the list to FileUtils for details.
    /// </summary>
    internal class DCFileInfo : DataCollector
    {
        private FileUtils           m_fileUtils;
        private List<FileDetails>   m_FileList;

        public DCFileInfo()
        {
            m_Guid = new Guid("{C62D5FD8-D5B9-4a64-A8AC-79553FD9A18E}");
            m_strName        = @"File Information";
            m_strDescription = @"Gather information for all IE Files";
        }

        internal override bool Init(IEConfig ieConfig)
        {
            m_IEConfig      = ieConfig;
            m_fileUtils     = new FileUtils();
            m_FileList      = new List<FileDetails>();

            return true;
        }

        /// <summary>
        /// Returns false when the chosen resource is not embedded, leaving the list empty.
        /// Otherwise it always returns true.
        /// </summary>
        internal override bool Execute()
        {
            m_fileUtils     = new FileUtils();
            m_FileList      = new List<FileDetails>();

            //get the listing file name based on current IE version
            Assembly assembly = Assembly.GetExecutingAssembly();
            string strResource;

            // The browser file major version picks the list. IE7 splits on OS major version 6.
            switch (m_IEConfig.VersionInfo.FileMajorPart)
            {
                case 6:
                    strResource = @"IEDiagDLL.resources.IE6FileList.resources";
                    break;
                case 7:
                    if (6 == m_IEConfig.OsInfo.Version.Major)
                    {
                        // This is Vista (whose kernel is NT 6.x).
                        // Vista and XP SP2 have different internet explorer binaries.
                        strResource = @"IEDiagDLL.resources.IE7VistaFileList.resources";
                    }
                    else
                    {
                        strResource = @"IEDiagDLL.resources.IE7FileList.resources";
                    }
                    break;
                case 8:
                    strResource = @"IEDiagDLL.resources.IE8FileList.resources";
                    break;
                default:
                    // Default is IE7
                    strResource = @"IEDiagDLL.resources.IE7FileList.resources";
                    break;
            }

            Stream resourceStream = assembly.GetManifestResourceStream(strResource);
            if (null == resourceStream)
            {
                return false;
            }

            //loop through the list and add an object to the list for all files
            ResourceReader reader           = new ResourceReader(resourceStream);
            // Each resource value is a path that may contain environment variables. Keys are
            // ignored.
            IDictionaryEnumerator enumerator = reader.GetEnumerator();

            while (enumerator.MoveNext())
            {
                m_FileList.Add(new FileDetails(Environment.ExpandEnvironmentVariables((string)enumerator.Value)));
            }

            // The same entries are added a second time with 32-bit locations, so each file appears
            // in both its native and 32-bit form.
            if (64 == m_IEConfig.ArchitectureBitness)
            {
                // Do the same process for 64-bit files
                enumerator.Reset();
                while (enumerator.MoveNext())
                {
                    string name = (string)enumerator.Value;
                    name = Environment.ExpandEnvironmentVariables(name);
                    // The path is lowercased so the matches below ignore case. For example,
                    // C:\Windows\System32\mshtml.dll becomes c:\windows\syswow64\mshtml.dll. A
                    // path containing program files\ gets only the (x86) change, and one
                    // containing neither is added unchanged.
                    name = name.ToLower(CultureInfo.InvariantCulture);
                    if (name.Contains(@"program files\"))
                    {
                        name = name.Replace("program files", "program files (x86)");
                    }
                    else if (name.Contains(@"system32"))
                    {
                        name = name.Replace("system32", "syswow64");
                    }
                    m_FileList.Add(new FileDetails(name));
                }
            }

            // Both configured browser paths are checked, so a .local redirection directory next to
            // either executable is included.
            HandleDotLocalFile(m_IEConfig.Path);
            HandleDotLocalFile(m_IEConfig.Path64);

            m_fileUtils.GetFileDetails(m_FileList);

            return true;

        }

        /// <summary>
        /// Every occurrence of exe in the lowercased path is replaced, so c:\program files\internet
        /// explorer\iexplore.exe becomes ...\iexplore.exe.local. The directory is everything before
        /// the last backslash, and all of its files are added.
        /// </summary>
        internal void HandleDotLocalFile(string strIEPath)
        {
            //Check if iexplore.exe.local or its equivalent exists
            string strDotLocalFilename = "exe.local";
            string strDotLocalFilePath = strIEPath.ToLower(CultureInfo.InvariantCulture);
            strDotLocalFilePath = strDotLocalFilePath.Replace("exe", strDotLocalFilename);

            //if iexplore.exe.local exists, add all the files in that directory
            if (File.Exists(strDotLocalFilePath))
            {
                string strDotLocalFileDirectory = strDotLocalFilePath.Remove(strDotLocalFilePath.LastIndexOf(@"\", StringComparison.OrdinalIgnoreCase));
                if (Directory.Exists(strDotLocalFileDirectory))
                {
                    string[] fileList = Directory.GetFiles(strDotLocalFileDirectory);
                    foreach (string fullFileName in fileList)
                    {
                        m_FileList.Add(new FileDetails(fullFileName));
                    }
                }
            }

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
                    return m_fileUtils.FileInformationAsXml;

                default:
                    return base.GetLogSectionAsXml(logSectionType);
            }
        }
    }
}
