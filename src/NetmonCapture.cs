/*
 * Records network frames into a chained capture file in the temp folder using the Netmon API.
 * Start opens an engine handle and a capture file, then sets up every adapter with a callback that
 * adds each frame to the file. It then starts promiscuous capture on every adapter, and failures
 * on some adapters are accepted as long as at least one succeeds. Any failure during start closes
 * both handles. Stop halts each adapter, closes the handles and adds the file to the external
 * files.
 */
using System;
using System.IO;


using Microsoft.Protocols.TestTools.Netmon.API;

namespace IEDiagDLL
{
    /// <summary>
    /// Netmon Capture
    /// -- Captures Netmon network traces
    /// </summary>
    internal class NetmonCapture: CaptureTool
    {
        /// <summary>
        /// Every API result is compared against this zero success code.
        /// </summary>
        private const UInt32 ERROR_SUCCESS = 0;
        private const UInt32 ERROR_FILE_NOT_FOUND = 2;

        /// <summary>
        /// Because this is static, all instances share one expanded path, and it is resolved once
        /// per process.
        /// </summary>
        static readonly FileInfo m_fileNetmonCap = new FileInfo(System.Environment.ExpandEnvironmentVariables("%temp%\\network_capture.cap"));

        /// <summary>
        /// Zero means no open engine; StopCapture relies on this to skip stopping.
        /// </summary>
        private IntPtr m_hCaptureEngine;
        private IntPtr m_hCaptureFile;

        /// <summary>
        /// Limits frame errors to one report for the whole lifetime of this instance, because the
        /// callback runs for every frame.
        /// </summary>
        private bool m_bReportedErrorFromRecordFrame;
        /// <summary>
        /// Each instance keeps its own delegate, so the garbage collector does not collect it
        /// while native code still holds the callback pointer of a capture that is running.
        /// </summary>
        private CaptureCallbackDelegate m_captureCallback;

        public NetmonCapture()
            : base()
        {
            m_hCaptureEngine = IntPtr.Zero;
            m_hCaptureFile = IntPtr.Zero;
            m_bReportedErrorFromRecordFrame = false;
            m_captureCallback = RecordFrame;
            this.m_fEnabled = false;
        }

        private bool StartCapture()
        {
            UInt32 err = NetmonAPI.NmOpenCaptureEngine(out m_hCaptureEngine);
            if (err != ERROR_SUCCESS)
            {
                this.AddErrorText("NmOpenCaptureEngine returned " + err);
                return false;
            }

            if (m_hCaptureEngine == IntPtr.Zero)
            {
                this.AddErrorText("NmOpenCaptureEngine gave back 0 handle.");
                return false;
            }

            UInt32 pcbMaxFileSize = 0;
            // The size limit is 500 * 1000 * 1000 = 500,000,000 bytes, and the Chain flag is
            // passed when the file is created.
            err = NetmonAPI.NmCreateCaptureFile(m_fileNetmonCap.ToString(),
                500 * 1000 * 1000,  // 500 MB
                NmCaptureFileFlag.Chain,
                out m_hCaptureFile,
                out pcbMaxFileSize);

            if (err != ERROR_SUCCESS)
            {
                this.AddErrorText("NmCreateCaptureFile returned " + err);
                return false;
            }

            if (m_hCaptureFile == IntPtr.Zero)
            {
                this.AddErrorText("NmCreateCaptureFile gave back 0 handle.");
                return false;
            }

            UInt32 iAdapterCount = 0;
            err = NetmonAPI.NmGetAdapterCount(m_hCaptureEngine, out iAdapterCount);
            if (err != ERROR_SUCCESS)
            {
                this.AddErrorText("NmGetAdapterCount returned " + err);
                return false;
            }

            bool bAdapterConfigSucceeded = false;
            // Adapters are numbered 0 to count - 1. A failure on one adapter is recorded and the
            // loop continues; for example, with three adapters where adapter 1 fails, setup still
            // succeeds.
            for (UInt32 adapter = 0; adapter < iAdapterCount; ++adapter)
            {
                err = NetmonAPI.NmConfigAdapter(m_hCaptureEngine,
                    adapter,
                    m_captureCallback,
                    m_hCaptureFile,
                    NmCaptureCallbackExitMode.DiscardRemainFrames);
                if (err != ERROR_SUCCESS)
                {
                    this.AddErrorText("NmConfigAdapter " + adapter + " returned " + err);
                }
                else
                {
                    bAdapterConfigSucceeded = true;
                }
            }
            // With zero adapters the loop never runs, so this check fails.
            if (!bAdapterConfigSucceeded)
            {
                this.AddErrorText("Failed to configure any adapters");
                return false;
            }

            bool bStartCaptureSucceeded = false;
            for (UInt32 adapter = 0; adapter < iAdapterCount; ++adapter)
            {
                // Promiscuous mode captures frames on the adapter that are not addressed to this
                // machine as well.
                err = NetmonAPI.NmStartCapture(m_hCaptureEngine, adapter, NmCaptureMode.Promiscuous);
                if (err != ERROR_SUCCESS)
                {
                    this.AddErrorText("NmStartCapture " + adapter + " returned " + err);
                }
                else
                {
                    bStartCaptureSucceeded = true;
                }
            }
            if (!bStartCaptureSucceeded)
            {
                this.AddErrorText("Failed to start capturing on any adapters");
                return false;
            }
            return true;
        }

        public override bool StartTool()
        {
            // If the base reports that the tool is already running, this returns false without
            // touching Netmon.
            if (base.StartTool())
            {
                if (StartCapture() == true)
                {
                    return true;
                }
                else
                {
                    // Clean up if start failed.
                    CleanupNetmon();
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false when there is no engine handle. Stop failures on individual adapters are
        /// recorded, but the method still returns true.
        /// </summary>
        private bool StopCapture()
        {
            UInt32 err = ERROR_SUCCESS;
            if (m_hCaptureEngine != IntPtr.Zero)
            {
                UInt32 iAdapterCount = 0;
                err = NetmonAPI.NmGetAdapterCount(m_hCaptureEngine, out iAdapterCount);
                if (err != ERROR_SUCCESS)
                {
                    this.AddErrorText("NmGetAdapterCount returned " + err);
                    return false;
                }
                for (UInt32 adapter = 0; adapter < iAdapterCount; ++adapter)
                {
                    err = NetmonAPI.NmStopCapture(m_hCaptureEngine, adapter);
                    if (err != ERROR_SUCCESS)
                    {
                        this.AddErrorText("NmStopCapture " + adapter + " returned " + err);
                    }
                }
                return true;
            }

            return false;
        }

        public override bool StopTool()
        {
            // The handles are closed before the file is reported, so the capture file is finished
            // by the time it is listed.
            if (base.StopTool())
            {
                CleanupNetmon();
                this.AddFile(m_fileNetmonCap);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Native code calls this for each captured frame. Only the file and frame handles are
        /// used.
        /// </summary>
        private void RecordFrame(
            IntPtr hCaptureEngine,
            uint iAdapter,
            IntPtr hCaptureFile,
            IntPtr hFrame)
        {
            UInt32 err = NetmonAPI.NmAddFrame(hCaptureFile, hFrame);
            if (err != ERROR_SUCCESS)
            {
                if (!m_bReportedErrorFromRecordFrame)
                {
                    this.AddErrorText("NmAddFrame returned " + err);
                    m_bReportedErrorFromRecordFrame = true;
                }
            }
        }

        /// <summary>
        /// Stops the capture, then closes both handles and zeroes them, so a later stop sees no
        /// engine.
        /// </summary>
        private void CleanupNetmon()
        {
            StopCapture();

            NetmonAPI.NmCloseHandle(m_hCaptureEngine);
            m_hCaptureEngine = IntPtr.Zero;

            NetmonAPI.NmCloseHandle(m_hCaptureFile);
            m_hCaptureFile = IntPtr.Zero;
        }
    }
}
