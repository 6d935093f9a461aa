/*
 * Shows the capture questionnaire in a dialog whose WebBrowser control displays an HTML page read
 * from an embedded resource. When the page finishes loading, each capture tool's HTML fragment is
 * placed into the element whose id equals the tool's Name. The form exposes itself to page script,
 * so the page's Start, Stop and Done buttons call the public callbacks, which pass the request on
 * to the CaptureManager. Done gives each tool its "<Name> Answers" element before closing, and any
 * close of the form stops the capture.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Windows.Forms;

using System.Runtime.InteropServices;
namespace IEDiagDLL
{
    /// <summary>
    /// The WebBrowser control only accepts a COM-visible object as ObjectForScripting, so this
    /// attribute is what lets page script reach the callbacks.
    /// </summary>
    [ComVisible(true)]
    public class CACaptureUI : Form
    {
        /// <summary>
        /// Receives the Start and Stop requests that come from page script.
        /// </summary>
        CaptureManager m_CapManager;
        /// <summary>
        /// These tools supply the fragments that fill the page, and they receive their answer
        /// elements when Done is clicked.
        /// </summary>
        private List<CaptureTool> m_tools;
        /// <summary>
        /// This stays null unless designer code adds components, which is why Dispose checks it
        /// first.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.WebBrowser objWebBrowser;

        /// <summary>
        /// InitializeComponent must run first because it creates objWebBrowser. The handlers are
        /// attached before LoadPage so that the first DocumentCompleted event is not missed.
        /// </summary>
        internal CACaptureUI(CaptureManager cacapmng, List<CaptureTool> toolsToRun)
        {
            InitializeComponent();
            m_CapManager = cacapmng;
            m_tools = toolsToRun;
            objWebBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(DocumentCompletedEvent);
            // With errors not suppressed, script errors in the page are reported to the user
            // instead of being hidden.
            objWebBrowser.ScriptErrorsSuppressed = false;
            // This makes the public callback methods callable from page script through
            // window.external.
            objWebBrowser.ObjectForScripting = this;
            // Closing the window by any route, including the title bar, goes through this handler
            // and stops the capture.
            this.FormClosing += new FormClosingEventHandler(this.QuestionsPage_FormClosing);

            LoadPage();
        }

        /// <summary>
        /// The resource is looked up in the calling assembly. If no resource has that name the
        /// stream is null, nothing is navigated, and so no fragments are ever inserted.
        /// </summary>
        private void LoadPageFromResource(String strResourceName)
        {
            Assembly assembly = Assembly.GetCallingAssembly();

            Stream objStream = assembly.GetManifestResourceStream(strResourceName);

            if (objStream != null)
            {
                // Assigning DocumentStream starts an asynchronous load, which raises
                // DocumentCompleted when it finishes.
                objWebBrowser.DocumentStream = objStream;
            }
        }

        private void LoadPage()
        {
            LoadPageFromResource("IEDiagDLL.CaptureTool.CaptureResources.Questions.html");
        }

        /// <summary>
        /// Pumps messages until the browser reports Complete, then fills in each tool's fragment.
        /// The do-while runs DoEvents at least once, even when the state is already Complete.
        /// </summary>
        private void captureUIDetails()
        {
            do
            {
                Application.DoEvents();
            } while (objWebBrowser.ReadyState != WebBrowserReadyState.Complete);

            HtmlDocument doc = objWebBrowser.Document;

            foreach (CaptureTool tool in m_tools)
            {
                AddHTMLFragment(tool.Name, doc, tool);
            }

        }

        /// <summary>
        /// The page must contain an element whose id is exactly the tool's Name, for example
        /// "Network Capture"; otherwise GetElementById yields null.
        /// </summary>
        private void AddHTMLFragment(String divID, HtmlDocument doc, CaptureTool tool)
        {
            HtmlElement elem = doc.GetElementById(divID);
            elem.InnerHtml = tool.getHTMLfragment();
        }

        #region WebBrowser event handlers


        private void DocumentCompletedEvent(object sender, WebBrowserDocumentCompletedEventArgs args)
        {
            // The page is loaded: put each tool's fragment into its div.
            captureUIDetails();
        }


        #endregion

        #region Call Back For Javascript


        // JavaScript callback for Start button on UI
        public bool QuestionsPageStartButtonOnClick()
        {
            // The wait cursor covers the whole synchronous start of every tool. The true result is
            // returned to the calling script.
            this.Cursor = Cursors.WaitCursor;
            m_CapManager.StartCapture();
            this.Cursor = Cursors.Default;
            return true;
        }

        // JavaScript callback for Stop button on UI
        public bool QuestionsPageStopButtonOnClick()
        {
            this.Cursor = Cursors.WaitCursor;
            m_CapManager.StopCapture();
            this.Cursor = Cursors.Default;
            return true;
        }

        // JavaScript callback for Done button on UI
        public void QuestionsPageDoneButtonOnClick()
        {
            // Each answer element's id is the tool Name plus " Answers", for example "Comment
            // Capture Answers". If no element has that id, the tool receives null and later writes
            // no answers section.
            HtmlElement Answers;
            foreach (CaptureTool tool in m_tools)
            {
                Answers = objWebBrowser.Document.GetElementById(tool.Name + " Answers");
                // The live HtmlElement is stored, not a copy of its text. processAnswers reads its
                // children when the log is built.
                tool.Answers = Answers;
            }
            // Closing raises FormClosing, which stops the capture if one is still running.
            this.Close();
        }

        #endregion

        /// <summary>
        /// Stops the captures when the UI is closed
        /// </summary>
        private void QuestionsPage_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The manager's in-progress flag makes this a no-op when Stop was already clicked.
            QuestionsPageStopButtonOnClick();
        }

        /// <summary>
        /// Dispose the form
        /// </summary>
        [ComVisible(false)]
        protected override void Dispose(bool disposing)
        {
            // Only managed components are released when disposing; the base class handles the
            // rest.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The browser fills the whole client area, and the minimum size keeps the form at 800 by
        /// 772 or larger.
        /// </summary>
        private void InitializeComponent()
        {
            this.objWebBrowser = new System.Windows.Forms.WebBrowser();
            this.SuspendLayout();
            // 
            // objWebBrowser
            // 
            this.objWebBrowser.Dock = System.Windows.Forms.DockStyle.Fill;
            this.objWebBrowser.Location = new System.Drawing.Point(0, 0);
            this.objWebBrowser.Name = "objWebBrowser";
            this.objWebBrowser.Size = new System.Drawing.Size(784, 734);
            this.objWebBrowser.TabIndex = 0;
            // 
            // CACaptureUI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.AutoSize = true;
            this.ClientSize = new System.Drawing.Size(784, 734);
            this.Controls.Add(this.objWebBrowser);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(800, 772);
            this.Name = "CACaptureUI";
            this.Text = "Capture";
            this.ResumeLayout(false);


        }

        /// <summary>
        /// Brings the form to the front when shown
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            // Activating on Shown brings the dialog to the front rather than leaving it behind
            // other windows.
            base.Activate();

        }


    }
}
