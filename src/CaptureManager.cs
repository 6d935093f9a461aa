/*
 * Runs a capture session. Execute shows the questionnaire dialog modally, and the dialog's Start
 * and Stop callbacks run or stop every tool through the engine, in list order. A flag rejects a
 * second start while a capture is running and makes stop a no-op when nothing is running.
 * Exceptions while stopping are caught and saved as text, while exceptions while starting are not
 * caught here.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace IEDiagDLL
{
    /// <summary>
    /// This Class Manages all the Captures
    ///  -- Launches the capture tools
    ///  -- Retrieves UI and launch it
    ///  -- Retrieves Questionnaire
    ///  -- Stop all the tools
    /// </summary>
    internal class CaptureManager
    {
        private bool m_fCaptureInProgress;
        private String m_captureAnswers;
        private String m_errorText;
        private List<IEToolDetails> m_tools;
        private List<CaptureTool> m_captures;
        private IEDiagEngine m_engine;

        /// <summary>
        /// These queues are fields, so after an exception they still hold the tools that had not
        /// yet been dequeued.
        /// </summary>
        internal Queue<IEToolDetails> m_toolsRunning;
        internal Queue<IEToolDetails> m_StoptoolsRunning;

        public CaptureManager(IEDiagEngine ieEngine)
            : base()
        {
            m_fCaptureInProgress = false;
            this.Answers = null;
            m_errorText = null;
            m_engine = ieEngine;
        }
        /// <summary>
        /// Blocks until the dialog closes and always returns true. toolsToRun drives start and
        /// stop, while captureTools fill the page and collect answers.
        /// </summary>
        internal bool Execute(List<IEToolDetails> toolsToRun, List<CaptureTool> captureTools)
        {
            this.m_tools = toolsToRun;
            m_captures = captureTools;
            CACaptureUI captureUI = new CACaptureUI(this, captureTools);
            captureUI.ShowDialog();
            return true;
        }

        internal void StartCapture()
        {
            if (!m_fCaptureInProgress)
            {
                // The flag is set before any tool runs, so if a tool throws, the flag stays true
                // and Stop still stops every tool.
                m_fCaptureInProgress = true;

                m_toolsRunning = null; //We are trying to find the tool that threw an exception while running
                LaunchTools();

            }
        }

        private void LaunchTools()
        {
            // Works on a copy of m_tools, so dequeuing never changes the tool list itself.
            m_toolsRunning = new Queue<IEToolDetails>(m_tools);
            while (m_toolsRunning.Count > 0)
            {
                IEToolDetails toolDetail = m_toolsRunning.Dequeue();
                m_engine.RunIEDiagTool(toolDetail);
            }
        }
        internal void StopCapture()
        {
            if (m_fCaptureInProgress)
            {
                try
                {
                    StopTools();
                }
                catch (Exception e)
                {
                    AddErrorText(e);
                }
                // The flag is cleared even when StopTools threw, so a later Start can begin a new
                // session.
                m_fCaptureInProgress = false;
            }
        }
        private void StopTools()
        {
            // Use another queue to stop the tools
            m_StoptoolsRunning = new Queue<IEToolDetails>(m_tools);
            while (m_StoptoolsRunning.Count > 0)
            {
                IEToolDetails toolDetail = m_StoptoolsRunning.Dequeue();
                m_engine.StopIEDiagTool(toolDetail);
            }
        }

        internal String Answers
        {
            get { return m_captureAnswers; }
            set { m_captureAnswers = value; }
        }

        /// <summary>
        /// Every message ends with CRLF, so "a" followed by "b" gives "a\r\nb\r\n"; the text stays
        /// null until the first error.
        /// </summary>
        private void AddErrorText(String text)
        {
            if (m_errorText == null)
            {
                m_errorText = "";
            }
            m_errorText = m_errorText + text + "\r\n";
        }
        private void AddErrorText(Exception ex)
        {
            AddErrorText(ex.ToString());
        }
    }
}
