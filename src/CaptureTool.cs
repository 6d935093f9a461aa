/*
 * Base class for capture tools. It keeps a list of files a capture produced, an accumulated error
 * string, an in-progress flag, and the HTML element holding the user's answers. Derived tools
 * override StartTool and StopTool and call the base first, so the flag decides whether the start
 * or stop goes ahead. processAnswers turns the children of the answers element into Answer XML
 * elements.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Windows.Forms;
using System.Collections.Generic;

namespace IEDiagDLL
{
    internal class CaptureTool : IEDiagTool
    {
        /// <summary>
        /// This is internal so that CANetworkCapture can add its sub-captures' files directly.
        /// </summary>
        internal List<FileInfo> m_externalFiles;
        private bool m_fCaptureInProgress;
        private String m_errorText;
        private HtmlElement m_captureAnswers;

        public CaptureTool()
            : base()
        {
            m_toolType = IEDiagToolType.CaptureTool;
            m_externalFiles = new List<FileInfo>();
            m_fCaptureInProgress = false;
            m_errorText = null;
        }

        #region IETool Implementation

        internal override bool Init(IEConfig ieConfig)
        {
            m_IEConfig = ieConfig;
            return true;
        }

        /// <summary>
        /// The list itself is returned, so later Clear or Add calls are seen by callers that still
        /// hold it.
        /// </summary>
        internal override IEnumerable<FileInfo> ExternalFiles
        {
            get { return m_externalFiles; }
        }

        #endregion

        protected void AddFile(FileInfo f)
        {
            m_externalFiles.Add(f);
        }
        /// <summary>
        /// The text stays null until the first error, so null means no errors. Each entry ends with
        /// CRLF.
        /// </summary>
        protected void AddErrorText(String text)
        {
            if (m_errorText == null)
            {
                m_errorText = "";
            }
            m_errorText = m_errorText + text + "\r\n";
        }
        protected void AddErrorText(Exception ex)
        {
            AddErrorText(ex.ToString());
        }

        /// <summary>
        /// The setter lets owners clear the log by assigning null.
        /// </summary>
        public String ErrorText
        {
            get { return m_errorText; }
            set { m_errorText = value; }
        }



        /// <summary>
        /// Returns true only on the change from idle to running, and clears files from any earlier
        /// run. Returns false if already running.
        /// </summary>
        public virtual bool StartTool()
        {
            if (!m_fCaptureInProgress)
            {
                m_fCaptureInProgress = true;
                m_externalFiles.Clear();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns true only when the tool was running, which lets overrides skip their stop work
        /// otherwise.
        /// </summary>
        public virtual bool StopTool()
        {
            if (m_fCaptureInProgress)
            {
                m_fCaptureInProgress = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes one Answer element per direct child, using the child's Id and its text. For
        /// example, a child with id "q1" and text "yes" gives &lt;Answer
        /// id="q1"&gt;yes&lt;/Answer&gt;, and null text becomes empty.
        /// </summary>
        internal static void processAnswers(HtmlElement toolElem, XmlDocument doc, XmlNode parent)
        {
            foreach (HtmlElement interrogatoryElement in toolElem.Children)
            {
                XmlElement captureAnswerPairNode = parent.OwnerDocument.CreateElement("Answer");
                captureAnswerPairNode.SetAttribute("id", interrogatoryElement.Id);
                captureAnswerPairNode.InnerText = interrogatoryElement.InnerText == null ? "" : interrogatoryElement.InnerText;
                parent.AppendChild(captureAnswerPairNode);
            }
        }
        /// <summary>
        /// Tools with no questions keep this default of null.
        /// </summary>
        internal virtual String getHTMLfragment()
        {
            return null;
        }
        internal HtmlElement Answers
        {
            get { return m_captureAnswers; }
            set { m_captureAnswers = value; }
        }

    }
}
