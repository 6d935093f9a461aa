/*
 * Captures network activity by coordinating three sub-captures: a netsh unified trace, a Netmon
 * API capture and a logman WinInet ETW session. Start tries the unified trace first and starts the
 * other two only if that attempt fails or throws. Stop asks all three to stop, and each that was
 * running adds its output file to this tool's external files. Exceptions from any sub-capture are
 * recorded as error text instead of being thrown. The Errors section joins this tool's text with
 * that of the three sub-captures.
 */
using System;
using System.IO;
using Microsoft.Win32;

using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

using System.Reflection;

using System.Xml;

using System.Collections.Generic;

namespace IEDiagDLL
{
    /// <summary>
    /// Network capture tool
    /// -- Captures Netmon traces
    /// </summary>
    internal class CANetworkCapture: CaptureTool
    {
        /// <summary>
        /// The Netmon API DLL is imported here so that Init can check whether it loads; if the DLL
        /// cannot be found, the call throws.
        /// </summary>
        [DllImport("NmApi.Dll", EntryPoint = "NmApiClose")]
        public static extern UInt32 NmApiClose();


        /// <summary>
        /// The three sub-captures are created once and reused in every capture session of this
        /// instance.
        /// </summary>
        public CANetworkCapture()
            : base()
        {
            m_Guid = new Guid("{22A12B70-FAD0-40dc-B919-5927F7D6A7F4}");
            m_strName = "Network Capture";
            m_strDescription = "Capture a trace of network activity.";
            m_fCaptureInProgress = false;
            this.Answers = null;

            m_netmonCapture = new NetmonCapture();
            m_wininetEtwCapture = new WininetEtwCapture();
            m_unifiedTrace = new UnifiedTracing();
        }

        #region IETool Implementation
        /// <summary>
        /// Windows 7 (version 6.1) and later pass without a check. On older versions, for example
        /// 6.0 or 5.1, Init returns true only if the Netmon API can be called.
        /// </summary>
        internal override bool Init(IEConfig ieConfig)
        {
            this.m_IEConfig = ieConfig;

            bool isInitOk = true;
            if (m_IEConfig.OsInfo.Version.Major > 6)
            {
                // Greater than Vista
                isInitOk = true;
            }
            else if (m_IEConfig.OsInfo.Version.Major == 6 && m_IEConfig.OsInfo.Version.Minor >= 1)
            {
                //Win7 and above
                isInitOk = true;
            }
            else
            {
                // Older systems: check that the Netmon API can be called
                try
                {
                    // The return value is ignored; what matters is whether the call throws.
                    NmApiClose();
                }
                catch (Exception)
                {
                    isInitOk = false;
                }
            }
            return isInitOk;
        }

        /// <summary>
        /// The engine's Execute and Stop map directly to StartCapture and StopCapture, and both
        /// always report true.
        /// </summary>
        internal override bool Execute()
        {
            StartCapture();
            return true;
        }

        internal override bool Stop()
        {
            StopCapture();
            return true;
        }

        internal override String getHTMLfragment()
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            Stream objStream = assembly.GetManifestResourceStream("IEDiagDLL.CaptureTool.NetworkCaptureResources.Questions.html");

            if (objStream != null)
            {
                using (TextReader tr = new StreamReader(objStream))
                    return tr.ReadToEnd();
            }
            return null;
        }

        /// <summary>
        /// Clean up tool
        /// </summary>
        /// <returns></returns>
        internal override bool CleanUp()
        {
            // Clears the answers and the error text of this tool and of all three sub-captures, so
            // the next session starts with an empty log. External files are instead cleared by
            // StartCapture.
            this.Answers = null;
            // Empty the log: this tool's own errors and the sub-captures' errors.
            this.ErrorText = null;
            // These are the same three sub-captures that GetLogSection reads.
            CaptureTool[] captures = new CaptureTool[] { m_netmonCapture, m_unifiedTrace, m_wininetEtwCapture };
            foreach (CaptureTool capToClear in captures)
            {
                capToClear.ErrorText = null;
            }
            return true;
        }

        internal override IEDiagLogSectionType[] GetLogSectionTypesAvailable()
        {
            IEDiagLogSectionType[] logSectionTypesAvailable = new IEDiagLogSectionType[2];
            logSectionTypesAvailable[0] = IEDiagLogSectionType.SolicitedData;
            logSectionTypesAvailable[1] = IEDiagLogSectionType.Errors;
            return logSectionTypesAvailable;
        }
        /// <summary>
        /// SolicitedData produces Questionnaire/NCAnswers, and Errors produces one NetCaptureErrors
        /// node. Any other type, or a section with no content, returns null.
        /// </summary>
        internal override XmlDocument GetLogSectionAsXml(IEDiagLogSectionType logSectionType)
        {
            if (logSectionType == IEDiagLogSectionType.SolicitedData)
            {
                if (Answers != null)
                {
                    XmlDocument newXmlDoc = new XmlDocument();
                    newXmlDoc.LoadXml("<?xml version=\"1.0\" ?>\n<Questionnaire></Questionnaire>");
                    XmlNode answersNode = newXmlDoc.CreateElement("NCAnswers");
                    newXmlDoc.DocumentElement.AppendChild(answersNode);
                    processAnswers(Answers, newXmlDoc, answersNode);
                    return newXmlDoc;
                }
            }
            else if (logSectionType == IEDiagLogSectionType.Errors)
            {
                String errors = this.GetLogSection(logSectionType);
                if (errors != null)
                {
                    XmlDocument newXmlDoc = new XmlDocument();
                    GeneralUtils.AddNodeAndTextToXml(newXmlDoc, newXmlDoc, "NetCaptureErrors", errors);
                    return newXmlDoc;
                }
            }
            return null;
        }


        /// <summary>
        /// Starts from this tool's ErrorText and appends each non-null sub-capture text after a
        /// blank line. For example, with no own text and Netmon text "A", the result is
        /// "\r\n\r\nA". The result is null when no text exists or when the type is not Errors.
        /// </summary>
        internal String GetLogSection(IEDiagLogSectionType logSectionType)
        {
            if (logSectionType == IEDiagLogSectionType.Errors)
            {
                String logSection = this.ErrorText;

                CaptureTool[] captures = new CaptureTool[] { m_netmonCapture, m_unifiedTrace, m_wininetEtwCapture };

                String textFromCapture;
                foreach (CaptureTool capToClear in captures)
                {
                    textFromCapture = capToClear.ErrorText;
                    if (textFromCapture != null)
                    {
                        if (logSection == null)
                        {
                            logSection = "";
                        }
                        logSection = logSection + "\r\n\r\n" + textFromCapture;
                    }
                }
                return logSection;
            }
            return null;
        }

        #endregion

        #region low-level extensions
        /// <summary>
        /// Keeps StartCapture and StopCapture from repeating while in the same state.
        /// </summary>
        private bool m_fCaptureInProgress;

        NetmonCapture m_netmonCapture;
        WininetEtwCapture m_wininetEtwCapture;
        UnifiedTracing m_unifiedTrace;

        public void StartCapture()
        {
            if (!m_fCaptureInProgress)
            {
                // Drops files left from an earlier session before new ones are collected.
                this.m_externalFiles.Clear();

                bool unifiedTracingSucceeded = false;

                // first we try the win7 unified tracing to see that a tracing framework is available on the machine
                // that way we don't have to figure the OS version running. If its Windows 7, it will successfully run.
                try
                {
                    unifiedTracingSucceeded = m_unifiedTrace.StartTool();
                }
                catch (Exception e)
                {
                    this.AddErrorText(e);
                }

                // Netmon and WinInet ETW are tried independently, so a failure in one does not
                // stop the other from starting.
                if (!unifiedTracingSucceeded)
                {
                    //Now try Netmon - which will work on Vista
                    try
                    {
                        m_netmonCapture.StartTool();
                    }
                    catch (Exception e)
                    {
                        this.AddErrorText(e);
                    }


                    //Now the WinEtw tracing on WinInet - this works from XP onwards
                    try
                    {
                        m_wininetEtwCapture.StartTool();
                    }
                    catch (Exception e)
                    {
                        this.AddErrorText(e);
                    }
                }

                // The flag is set even if every sub-capture failed, so that StopCapture still
                // runs.
                m_fCaptureInProgress = true;
            }
        }
        public void StopCapture()
        {
            // All three sub-captures are asked to stop, whatever path the start took. A
            // sub-capture that never started returns false from its base StopTool, so only the
            // ones that ran add files.
            if (m_fCaptureInProgress)
            {
                //Netmon
                try
                {
                    if (m_netmonCapture.StopTool())
                    {
                        m_externalFiles.AddRange(m_netmonCapture.ExternalFiles);
                    }

                }
                catch (Exception e)
                {
                    this.AddErrorText(e);
                }

                //Unified Tracing Tool
                try
                {
                    if (m_unifiedTrace.StopTool())
                    {
                        m_externalFiles.AddRange(m_unifiedTrace.ExternalFiles);
                    }
                }
                catch (Exception e)
                {
                    this.AddErrorText(e);
                }


                //Now WinEtw stuff on WinInet
                try
                {
                    if (m_wininetEtwCapture.StopTool())
                    {
                        m_externalFiles.AddRange(m_wininetEtwCapture.ExternalFiles);
                    }
                }
                catch (Exception e)
                {
                    this.AddErrorText(e);
                }
                // Clearing the flag lets the next StartCapture begin a new session.
                m_fCaptureInProgress = false;
            }

        }

        #endregion
    }
}
