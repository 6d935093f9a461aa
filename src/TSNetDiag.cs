/*
 * Runs the operating system's network diagnostics as a troubleshooter and records what went wrong.
 * Init must be called first, since it creates the XML document and the two error dictionaries that
 * Execute and the log methods use. Execute chooses by OS major version: 6 runs a web incident
 * through the ndfapi.dll functions, 5 and 4 launch netsh diag gui and wait for HelpCtr to exit,
 * and anything else returns false. Failures are collected per source without duplicates.
 * GetLogSectionAsXml returns either the data document, which holds only its root element, or an
 * errors document built from those failures.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml;

namespace IEDiagDLL
{
    class TSNetDiag : TroubleShooter
    {
        [DllImport("ndfapi.dll", CharSet = CharSet.Unicode)]
        private static extern UInt32 NdfCreateWebIncidentEx(string url, bool useWinHTTP, string moduleName, out IntPtr handle);

        [DllImport("ndfapi.dll", CharSet = CharSet.Unicode)]
        private static extern UInt32 NdfCreateWebIncident(string url, out IntPtr handle);

        [DllImport("ndfapi.dll")]
        private static extern UInt32 NdfExecuteDiagnosis(IntPtr handle, IntPtr hwnd);

        [DllImport("ndfapi.dll")]
        private static extern UInt32 NdfCloseIncident(IntPtr handle);

        private XmlDocument m_xmlNetDiag;
        private string m_netshOutput;
        private Dictionary<string, List<string>> m_netshErrors;
        private Dictionary<string, List<WinError>> m_winErrors;


        public TSNetDiag()
        {
            // Fixed identifier and display text for this troubleshooter, which starts disabled.
            m_Guid = new Guid("{89EDE83E-97B0-4b0e-B98C-D8822835C547}");
            m_strName = "NetDiag";
            m_strDescription = "Run the Windows Network Diagnostics tool";
            m_fEnabled = false;
        }

        internal override bool Init(IEConfig ieConfig)
        {
           m_IEConfig = ieConfig;
           m_xmlNetDiag = new XmlDocument();
           m_netshErrors = new Dictionary<string, List<string>>();
           m_winErrors = new Dictionary<string, List<WinError>>();
           return true;
        }

        internal override bool Execute()
        {
            // The root is loaded only once, so repeated runs reuse the same data document.
            if (this.m_xmlNetDiag.DocumentElement == null)
            {
                this.m_xmlNetDiag.LoadXml("<?xml version=\"1.0\" ?>\n<NetDiagData></NetDiagData>");
            }

            switch (m_IEConfig.OsInfo.Version.Major)
            {
                case 6:
                    return ExecuteVistaNetDiag();
                case 5:
                case 4:
                    return ExecuteXPNetDiag();
                default:
                    return false;
            }
            
            
        }

        internal override bool CleanUp()
        {
            return true;
        }

        internal override IEDiagLogSectionType[] GetLogSectionTypesAvailable()
        {
            // Two slots, but only index 1 is set; index 0 keeps the enum's zero value.
            IEDiagLogSectionType[] availableSectionTypes = new IEDiagLogSectionType[2];
            availableSectionTypes[1] = IEDiagLogSectionType.Errors;
            return availableSectionTypes;
        }

        internal override XmlDocument GetLogSectionAsXml(IEDiagLogSectionType logSectionType)
        {
            switch (logSectionType)
            {
                case IEDiagLogSectionType.Data:
                    return this.m_xmlNetDiag;
                case IEDiagLogSectionType.Errors:
                    return this.CreateXmlErrorsSection();
                default:
                    return base.GetLogSectionAsXml(logSectionType);
            }
        }

        internal bool ExecuteVistaNetDiag()
        {
            IntPtr diagHandle;

            // All three calls run in turn without checking the create result, passing no owner
            // window. Each result is mapped to a WinError and any value other than NONE is
            // recorded under its own source, but only a diagnosis failure makes the method return
            // false.
            UInt32 createError = NdfCreateWebIncident("http://www.windowsupdate.com/", out diagHandle);
            UInt32 execError = NdfExecuteDiagnosis(diagHandle, IntPtr.Zero);
            UInt32 closeError = NdfCloseIncident(diagHandle);

            WinError winCreateError = WinErrorUtils.GetWinError(createError);
            WinError winExecError = WinErrorUtils.GetWinError(execError);
            WinError winCloseError = WinErrorUtils.GetWinError(closeError);

            if (winCreateError != WinError.NONE)
            {
                this.AddToWinErrors("Creating NetDiag window", winCreateError);
            }

            if (winExecError != WinError.NONE)
            {
                this.AddToWinErrors("Executing NetDiag", winExecError);
            }


            if (winCloseError != WinError.NONE)
            {
                this.AddToWinErrors("Closing NetDiag window", winCloseError);
            }

            if (winExecError != WinError.NONE)
            {
                return false;
            }

            return true;
        }

        internal bool ExecuteXPNetDiag()
        {

            string filename = System.Environment.ExpandEnvironmentVariables("%SystemRoot%\\system32\\netsh.exe");
            System.Diagnostics.Process launchedProcess;
            try
            {
                // Any non-blank output from netsh is treated as a failure and recorded as the
                // error text.
                launchedProcess = GeneralUtils.LaunchProcess(filename, "diag gui", 30000, out m_netshOutput);
                if (launchedProcess == null)
                {
                    this.AddToNetshErrors("Running netsh", "Netsh.exe not found on this computer.");
                    return false;
                }
                if (m_netshOutput != null && m_netshOutput.Trim() != "")
                {
                    this.AddToNetshErrors("Performing \"netsh diag gui\"", m_netshOutput);
                    return false;
                }
                System.Diagnostics.Process[] myHelpCtrAry = System.Diagnostics.Process.GetProcessesByName("HelpCtr");

                // Polls for a HelpCtr process continuously, with no pause, until one appears or
                // 30000 ms have passed.
                DateTime startTime = DateTime.Now;
                DateTime checkTime = DateTime.Now;

                TimeSpan timeDiff = checkTime - startTime;
                while (timeDiff.TotalMilliseconds < 30000 && (myHelpCtrAry == null || myHelpCtrAry.Length == 0))
                {
                    myHelpCtrAry = System.Diagnostics.Process.GetProcessesByName("HelpCtr");
                    checkTime = DateTime.Now;
                    timeDiff = checkTime - startTime;
                }

                if (myHelpCtrAry == null || myHelpCtrAry.Length == 0)
                {
                    this.AddToNetshErrors("Searching for HelpCtr.exe", "HelpCtr.exe was never launched.");
                    return false;
                }
                else
                {
                    // Waits with no time limit for the last HelpCtr process found to exit, so
                    // Execute blocks until that process ends.
                    System.Diagnostics.Process myHelpCtr = myHelpCtrAry[myHelpCtrAry.Length - 1];
                    myHelpCtr.WaitForExit();
                }
            }
            catch (Exception e)
            {
                this.AddToNetshErrors("Running netsh", "Exception caught - " + e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Groups messages by source and skips duplicates; recording the same source and text twice
        /// leaves one entry.
        /// </summary>
        private void AddToNetshErrors(string source, string error)
        {
            if (!m_netshErrors.ContainsKey(source))
            {
                m_netshErrors.Add(source, new List<string>());
            }
            if (!m_netshErrors[source].Contains(error))
            {
                m_netshErrors[source].Add(error);
            }
        }

        private void AddToWinErrors(string source, WinError error)
        {
            if (!m_winErrors.ContainsKey(source))
            {
                m_winErrors.Add(source, new List<WinError>());
            }
            if (!m_winErrors[source].Contains(error))
            {
                m_winErrors[source].Add(error);
            }
        }

        /// <summary>
        /// Returns null when nothing was recorded. Otherwise all WinError entries come first, then
        /// all netsh entries, each as an element whose text is the error and whose Source attribute
        /// names the failing step.
        /// </summary>
        private XmlDocument CreateXmlErrorsSection()
        {
            if (m_winErrors.Count == 0 && m_netshErrors.Count == 0)
            {
                return null;
            }
            else
            {
                XmlDocument xmlErrorsSection = new XmlDocument();
                xmlErrorsSection.LoadXml("<?xml version=\"1.0\" ?>\n<NetDiagErrors></NetDiagErrors>");
                foreach (string source in m_winErrors.Keys)
                {
                    foreach (WinError winErr in m_winErrors[source])
                    {
                        XmlElement errorTag = GeneralUtils.AddNodeAndTextToXml(xmlErrorsSection, xmlErrorsSection.DocumentElement, "WinError", winErr.ToString());
                        errorTag.SetAttribute("Source", source);
                    }
                }
                foreach (string source in m_netshErrors.Keys)
                {
                    foreach (string error in m_netshErrors[source])
                    {
                        XmlElement errorTag = GeneralUtils.AddNodeAndTextToXml(xmlErrorsSection, xmlErrorsSection.DocumentElement, "NetshError", error);
                        errorTag.SetAttribute("Source", source);
                    }
                }
                return xmlErrorsSection;
            }
        }




    }
}
