/*
 * Captures network traffic and events from four providers with a netsh trace session, writing a
 * raw trace to the temp folder. Start judges success only by netsh's exit code. A nonzero code is
 * recorded and returns false, which makes CANetworkCapture fall back to its other captures. Stop
 * ends the session, correlates the raw trace into a second file, and reports that second file.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace IEDiagDLL
{
    /// <summary>
    /// Invokes Microsoft-Windows-TCPIP, Microsoft-Windows-Winsock-AFD, Microsoft-windows-diagnostics-networking, Microsoft-Windows-WinInet tracing
    /// </summary>
    internal class UnifiedTracing: CaptureTool
    {
        /// <summary>
        /// The raw trace written while the session runs.
        /// </summary>
        static readonly FileInfo m_fileUnifiedTrace = new FileInfo(System.Environment.ExpandEnvironmentVariables("%temp%\\wi_unif_raw.etl"));
        /// <summary>
        /// The correlated output that is reported as the external file.
        /// </summary>
        static readonly FileInfo m_fileUnifiedTraceCorrelated = new FileInfo(System.Environment.ExpandEnvironmentVariables("%temp%\\wi_unif.etl"));

        public UnifiedTracing()
            : base()
        {
            this.m_fEnabled = false;
        }

        public override bool StartTool()
        {
            if (base.StartTool())
            {
                //Start tracing
                Process proc = GeneralUtils.LaunchProcess("netsh", "trace start Capture=yes provider=Microsoft-Windows-TCPIP " +
                    "provider=Microsoft-Windows-Winsock-AFD provider=Microsoft-windows-diagnostics-networking provider=Microsoft-Windows-WinInet overwrite=yes tracefile=\"" + m_fileUnifiedTrace + "\" report=no correlation=no", -1);

                // Only an exit code of 0 counts as success; any other value triggers the fallback.
                if (proc.ExitCode == 0)
                {
                    // netsh worked, so unified tracing is available
                    return true;
                }
                else
                {
                    AddErrorText("Win7 Unified Tracing was not found on this machine. If this is not Win7, then this is expected.");
                    // netsh failed, unified tracing not available
                    // Fall through so we can try netmon
                    return false;
                }
            }
            return false;
        }
        public override bool StopTool()
        {
            // The session is stopped before correlation so the raw trace is complete when it is
            // read. The netsh results of stop and correlate are not checked, and the file is
            // listed either way.
            if (base.StopTool())
            {
                //Stop Unified tracing
                GeneralUtils.LaunchProcess("netsh", "trace stop", -1);
                String sArgs = "trace correlate \"" + m_fileUnifiedTrace + "\" \"" + m_fileUnifiedTraceCorrelated + "\" retainpii=yes overwrite=yes";
                GeneralUtils.LaunchProcess("netsh", sArgs, -1);
                this.AddFile(m_fileUnifiedTraceCorrelated);
                return true;
            }
            return false;
        }
    }

}
