/*
 * Gathers facts about the machine, its locale settings, the installed Internet Explorer binaries
 * and the running executable into one string-to-string map, and renders that map as XML for the
 * diagnostic log. Init keeps the configuration, and GetIEInfo reads its bitness, so Init must run
 * before Execute. Execute calls four gatherers in a fixed order; each one builds a fresh
 * dictionary that MergeDictionaries adds into m_info. GetLogSectionAsXml turns m_info into one
 * Property element per entry for the Data section and hands any other section type to the base
 * class. Most file and version probing runs inside empty catch blocks, so a failure there leaves
 * the matching entries out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;

namespace IEDiagDLL
{
    /// <summary>
    /// This class is a data collector which retreives the system information
    /// </summary>
    class DCSysInfo : DataCollector
    {
        /// <summary>
        /// Name/value pairs from every gatherer; filled only by Execute and read by
        /// ConvertDictionaryToXml and SystemInformation.
        /// </summary>
        private Dictionary<string, string> m_info;
        public Dictionary<string, string> SystemInformation
        {
            // Hands out a new dictionary copied from m_info, so a caller that adds or removes
            // entries does not change what the XML report will contain.
            get { return new Dictionary<string, string>(m_info); }
        }

        public DCSysInfo()
        {
            m_Guid = new Guid("{1D4BE148-9683-469f-8763-F3A7C9CF2936}");
            m_strName = "System Information";
            m_strDescription = "Gather system information";
            
            // Starts empty and stays empty until Execute runs; until then the XML report holds
            // only its root element.
            m_info = new Dictionary<string, string>();
        }
        
        #region Tool Specific
        
        internal override bool Init(IEConfig ieConfig)
        {
            m_IEConfig = ieConfig;
            return true;
        }

        internal override bool Execute()
        {
            // The four sources must use distinct keys, because MergeDictionaries uses Add, which
            // throws ArgumentException on a key already in m_info.
            this.MergeDictionaries(GetDateTime(), m_info);
            this.MergeDictionaries(GetEnvironmentInfo(), m_info);
            this.MergeDictionaries(GetIEInfo(), m_info);
            this.MergeDictionaries(GetIEDiagInfo(), m_info);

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
                        return ConvertDictionaryToXml();
                    }
            }

            return base.GetLogSectionAsXml(logSectionType);
        }

        #endregion
        #region Misc
        /// <summary>
        /// Copies each pair of from into to with Add, leaving from unchanged; a key already present
        /// in to raises ArgumentException instead of being overwritten.
        /// </summary>
        private void MergeDictionaries(Dictionary<string, string> from, Dictionary<string, string> to)
        {
            foreach (KeyValuePair<string, string> infoPair in from)
            {
                to.Add(infoPair.Key, infoPair.Value);
            }
        }
        #endregion
        #region System Information
        /// <summary>
        /// Builds SystemInformation &gt; Property(name = key) &gt; Value(text = value), with one
        /// Property per m_info entry. For example the entry "Culture" with value en-US becomes a
        /// Property with name="Culture" holding a Value of en-US. InnerText escapes characters such
        /// as &lt; and &amp;, so any value keeps the document well-formed.
        /// </summary>
        private XmlDocument ConvertDictionaryToXml()
        {
            XmlDocument xmlDoc = new XmlDocument();

            // Add xml declaration
            XmlDeclaration xmlDec = xmlDoc.CreateXmlDeclaration("1.0", null, null);
            xmlDoc.AppendChild(xmlDec); // Does not need to be appended last

            // Add root element
            xmlDoc.AppendChild(xmlDoc.CreateElement("SystemInformation"));

            // Create Property elements and set values
            XmlElement propertyElement, propertyValue;

            foreach (KeyValuePair<string, string> infoPair in m_info)
            {
                propertyElement = xmlDoc.CreateElement("Property");
                propertyValue = xmlDoc.CreateElement("Value");
                propertyElement.SetAttribute("name", infoPair.Key);
                propertyValue.InnerText = infoPair.Value;
                propertyElement.AppendChild(propertyValue);
                xmlDoc.DocumentElement.AppendChild(propertyElement);
            }

            return xmlDoc;
        }

        /// <summary>
        /// DateTime.Now.ToString() gives local time formatted with the current culture, so the text
        /// differs between machines with different regional settings.
        /// </summary>
        private Dictionary<string, string> GetDateTime()
        {
            return new Dictionary<string, string>
            {
                { "Current date/time", DateTime.Now.ToString() }
            };
        }

        /// <summary>
        /// Each value is the Name of a culture or region object, or the OS version string;
        /// InputLanguage is the Windows Forms view of the active keyboard layout, reported by its
        /// culture name.
        /// </summary>
        private Dictionary<string, string> GetEnvironmentInfo()
        {
            return new Dictionary<string, string>
            {
                { "Machine name", Environment.MachineName.ToString() },
                { "Operating system", System.Environment.OSVersion.ToString() },
                { "Culture", System.Globalization.CultureInfo.CurrentCulture.Name },
                { "UI Culture", System.Globalization.CultureInfo.CurrentUICulture.Name },
                { "Region", System.Globalization.RegionInfo.CurrentRegion.Name },
                { "Input Language", InputLanguage.CurrentInputLanguage.Culture.Name }
            };
        }

        private Dictionary<string, string> GetIEInfo()
        {
            Dictionary<string, string> ieInfo = new Dictionary<string, string>();
            
            RegistryKey localMachine = Registry.LocalMachine;

            // IE Version in the registry
            using (RegistryKey key = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer"))
            {
                // When the key exists but has no Version value, GetValue returns the supplied
                // default, so the entry reads "Error, unable to read" rather than being left out.
                ieInfo.Add("IE Version (reg)",
                    (string)key.GetValue("Version", "Error, unable to read"));
            }

            // 32 Bit view on 64 bit machines
            if (m_IEConfig.ArchitectureBitness == 64)
            {
                // Only on 64-bit configurations; a failure to open or read the 32-bit registry
                // view is swallowed, and the "IE Version 32(reg)" entry is then left out.
                try
                {
                    using (RegistryKey key = localMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Internet Explorer"))
                    {
                        ieInfo.Add("IE Version 32(reg)",
                            (string)key.GetValue("Version", "Error, unable to read"));
                    }
                }
                catch
                {
                }
            }

            // IE Built Number from file system
            const string ieAppName = @"%ProgramFiles%\Internet Explorer\iexplore.exe";
            const string ieAppName32 = @"%ProgramFiles(x86)%\Internet Explorer\iexplore.exe";
            const string iePreviewAppName = @"%ProgramFiles%\Internet Explorer Platform Preview\iepreview.exe";
            const string iePreviewAppName32 = @"%ProgramFiles(x86)%\Internet Explorer Platform Preview\iepreview.exe";

            // ExpandEnvironmentVariables leaves an undefined variable as literal text, so on a
            // system without %ProgramFiles(x86)% the 32-bit paths keep their percent signs,
            // File.Exists returns false and those entries are skipped.
            string ieAppNameExpanded = Environment.ExpandEnvironmentVariables(ieAppName);
            string ieAppName32Expanded = Environment.ExpandEnvironmentVariables(ieAppName32);
            string iePreviewAppNameExpanded = Environment.ExpandEnvironmentVariables(iePreviewAppName);
            string iePreviewAppName32Expanded = Environment.ExpandEnvironmentVariables(iePreviewAppName32);

            // Each File.Exists check gates its three entries together, so a location is reported
            // only with its product and file versions. The native and 32-bit groups sit in
            // separate try blocks, so an exception in one group does not drop the other; within a
            // group, an exception stops the remaining check.
            try
            {
                if (File.Exists(ieAppNameExpanded))
                {
                    FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(ieAppNameExpanded);
                    if (null != fvi)
                    {
                        ieInfo.Add("IE Location", ieAppNameExpanded);
                        ieInfo.Add("IE Prod Version (FS)", fvi.ProductVersion);
                        ieInfo.Add("IE File Version (FS)", fvi.FileVersion);
                    }
                }

                if (File.Exists(iePreviewAppNameExpanded))
                {
                    FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(iePreviewAppNameExpanded);
                    if (null != fvi)
                    {
                        ieInfo.Add("IE Preview Location", iePreviewAppNameExpanded);
                        ieInfo.Add("IE Preview Prod Version (FS)", fvi.ProductVersion);
                        ieInfo.Add("IE Preview File Version (FS)", fvi.FileVersion);
                    }
                }
            }
            catch (Exception)
            {
            }


            try
            {
                if (File.Exists(ieAppName32Expanded))
                {
                    FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(ieAppName32Expanded);
                    if (null != fvi)
                    {
                        ieInfo.Add("IE Location (32-bit)", ieAppName32Expanded);
                        ieInfo.Add("IE Prod Version (32-bit)(FS)", fvi.ProductVersion);
                        ieInfo.Add("IE File Version (32-bit)(FS)", fvi.FileVersion);
                    }
                }

                if (File.Exists(iePreviewAppName32Expanded))
                {
                    FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(iePreviewAppName32Expanded);
                    if (null != fvi)
                    {
                        ieInfo.Add("IE Preview Location (32-bit)", iePreviewAppName32Expanded);
                        ieInfo.Add("IE Preview Prod Version (32-bit)(FS)", fvi.ProductVersion);
                        ieInfo.Add("IE Preview File Version (32-bit)(FS)", fvi.FileVersion);
                    }
                }
            }
            catch (Exception)
            {
            }

            return ieInfo;
        }

        /// <summary>
        /// Describes the executable that started the process (the entry assembly), not this
        /// library: its full assembly name, the version resource of its file and its last write
        /// time.
        /// </summary>
        private Dictionary<string, string> GetIEDiagInfo()
        {
            Dictionary<string, string> diagInfo = new Dictionary<string, string>();
            string assemblyLocation = System.Reflection.Assembly.GetEntryAssembly().Location;
            
            // IE Diag 32/64 bit & Version
            // Assembly Name, File Version, Prod Version, LastWrite Datetime
            {
                diagInfo.Add("IEDiag Asm Name", System.Reflection.Assembly.GetEntryAssembly().FullName);

                // Version lookup and file timestamp share one try block, so an exception while
                // reading versions also drops the LastWrite entry, while the assembly name added
                // above stays.
                try
                {
                    FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(assemblyLocation);
                    if (null != fvi)
                    {
                        diagInfo.Add("IEDiag File Version", fvi.FileVersion);
                        diagInfo.Add("IEDiag Prod Version", fvi.ProductVersion);
                    }

                    FileInfo fInfo = new FileInfo(assemblyLocation);

                    if (null != fInfo)
                    {
                        // Short date and long time joined by one space, both in the current
                        // culture; LastWriteTime is local time.
                        diagInfo.Add("IEDiag EXE LastWrite", fInfo.LastWriteTime.ToShortDateString() + " " + fInfo.LastWriteTime.ToLongTimeString());
                    }
                }
                catch (Exception)
                {
                }
            }

            return diagInfo;
        }
        #endregion
    }
}
