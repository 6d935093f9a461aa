/*
 * Shows the engine's visible tools in a checklist, runs the checked ones and saves the engine's
 * report. Capture tools are handed straight to the engine. All other checked tools go to an
 * AsynchronousToolLauncher built on the same engine. Engine status and launcher results arrive as
 * events and are moved onto the form's thread through OnForm. Run and Save are disabled while
 * launcher work is in progress and are enabled again when the launcher raises AllEnded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using IEDiagDLL;

namespace IEDiagEXE
{
    /// <summary>
    /// The main window: lists the engine's tools, runs the chosen ones and saves the report.
    /// </summary>
    class MainForm : Form
    {
        private IEDiagEngine m_engine;
        private AsynchronousToolLauncher m_launcher;
        internal CheckedListBox m_toolList;
        internal ListBox m_resultList;
        internal Label m_statusLabel;
        internal Button m_runButton;
        internal Button m_saveButton;

        internal MainForm(IEDiagEngine engine)
        {
            m_engine = engine;
            // The launcher wraps the same engine, so its runs produce the same status events and
            // report data that Save writes out.
            m_launcher = new AsynchronousToolLauncher(engine);

            m_toolList = new CheckedListBox();
            m_toolList.CheckOnClick = true;
            m_toolList.SetBounds(10, 10, 460, 220);
            // The order of these calls sets the list order: data collectors, then troubleshooters,
            // mechanics and captures.
            AddTools(m_engine.GetDataCollectors());
            AddTools(m_engine.GetTroubleShooters());
            AddTools(m_engine.GetMechanics());
            AddTools(m_engine.GetCaptures());

            m_runButton = new Button();
            m_runButton.Text = "Run";
            m_runButton.SetBounds(10, 240, 100, 28);
            m_runButton.Click += RunButton_Click;

            m_saveButton = new Button();
            m_saveButton.Text = "Save...";
            m_saveButton.SetBounds(120, 240, 100, 28);
            m_saveButton.Click += SaveButton_Click;

            m_resultList = new ListBox();
            m_resultList.SetBounds(10, 280, 460, 120);

            m_statusLabel = new Label();
            m_statusLabel.SetBounds(10, 410, 460, 40);
            m_statusLabel.Text = "Ready";

            Controls.AddRange(new Control[] { m_toolList, m_runButton, m_saveButton, m_resultList, m_statusLabel });
            Text = "IEDiag";
            ClientSize = new Size(480, 460);

            // Events are wired after all controls exist, so the handlers can touch any of them.
            // Every handler goes through OnForm rather than touching a control directly.
            m_engine.StatusUpdate += delegate(object sender, IEDiagEngineStatusEventArgs e) { OnForm(delegate { m_statusLabel.Text = e.Status; }); };
            m_launcher.ToolEnded += delegate(object sender, AsynchronousToolLauncher.ToolEndedEventArgs e)
            {
                // Each ended tool adds one line, such as "Name: finished" or "Name: failed".
                OnForm(delegate { m_resultList.Items.Add(e.Tool.Name + (e.Success ? ": finished" : ": failed")); });
            };
            // This is the only place that re-enables the two buttons that RunButton_Click
            // disables.
            m_launcher.AllEnded += delegate(object sender, EventArgs e) { OnForm(delegate { m_runButton.Enabled = m_saveButton.Enabled = true; }); };
        }

        private void AddTools(IEnumerable<IEToolDetails> tools)
        {
            foreach (IEToolDetails tool in tools)
            {
                // Hidden tools never get a list entry, so they cannot be checked or run from this
                // window.
                if (!tool.IsHidden)
                    m_toolList.Items.Add(new ToolItem(tool));
            }
        }

        /// <summary>
        /// Engine and launcher events come on a background thread; they run on the form's thread.
        /// </summary>
        private void OnForm(MethodInvoker action)
        {
            // BeginInvoke needs a window handle. An update that arrives before the handle exists
            // is dropped, not queued.
            if (IsHandleCreated)
                BeginInvoke(action);
        }

        private void RunButton_Click(object sender, EventArgs e)
        {
            List<IEToolDetails> tools = new List<IEToolDetails>();
            List<IEToolDetails> captures = new List<IEToolDetails>();
            // Only ToolItem objects are ever added to the list, so every checked item casts to
            // ToolItem.
            foreach (ToolItem item in m_toolList.CheckedItems)
            {
                if (item.Tool.ToolType == IEDiagToolType.CaptureTool)
                    captures.Add(item.Tool);
                else
                    tools.Add(item.Tool);
            }

            // Captures are started here, before the launcher work. They do not disable the
            // buttons, so checking only captures leaves Run and Save enabled.
            if (captures.Count > 0)
                m_engine.LaunchCaptureTools(captures);
            // With nothing checked, neither branch runs and the click has no effect.
            if (tools.Count > 0)
            {
                // Both buttons stay off until AllEnded. This stops a second run or a save from
                // starting while tools are still running.
                m_runButton.Enabled = m_saveButton.Enabled = false;
                m_launcher.LaunchTools(tools);
            }
        }

        private void SaveButton_Click(object sender, EventArgs e)
        {
            IEDiagLogType logType;
            string fileName;
            // Only an OK result saves. The log type and file name both come from the dialog.
            if (UserInteractionUtils.PromptForSave(out logType, out fileName) == DialogResult.OK)
            {
                m_engine.SaveLogFile(logType, fileName);
                m_statusLabel.Text = "Report saved to " + fileName;
            }
        }

        /// <summary>
        /// A tool in the list, shown by its type and name.
        /// </summary>
        internal class ToolItem
        {
            internal IEToolDetails Tool;

            internal ToolItem(IEToolDetails tool)
            {
                Tool = tool;
            }

            public override string ToString()
            {
                // The enum value's name forms the prefix, so a capture tool shows as "CaptureTool:
                // " followed by its name.
                return Tool.ToolType + ": " + Tool.Name;
            }
        }
    }
}
