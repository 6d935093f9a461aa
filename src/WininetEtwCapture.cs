/*
 * Runs a logman ETW session named winietw for the WinInet provider, writing to wi_etw.etl in the
 * temp folder.
 */
using System;
using System.IO;

namespace IEDiagDLL
{
    internal class WininetEtwCapture: CaptureTool
    {
        static readonly FileInfo m_fileWininetEtwLog = new FileInfo(System.Environment.ExpandEnvironmentVariables("%temp%\\wi_etw.etl"));

        public WininetEtwCapture()
            : base()
        {
            this.m_fEnabled = false;
        }

        /// <summary>
        /// Returns true whenever the base allows the start, without checking logman's result.
        /// </summary>
        public override bool StartTool()
        {
            if (base.StartTool())
            {
                GeneralUtils.LaunchProcess("logman", "start winietw -p Microsoft-Windows-WinInet -o \"" + m_fileWininetEtwLog + "\" -ets", -1);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Stops the session and adds the log file whenever the base allows the stop.
        /// </summary>
        public override bool StopTool()
        {
            if (base.StopTool())
            {
                GeneralUtils.LaunchProcess("logman", "stop winietw -ets", -1);
                this.AddFile(m_fileWininetEtwLog);
                return true;
            }
            return false;
        }
    }
}
