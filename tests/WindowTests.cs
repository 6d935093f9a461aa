/*
 * Drives the WinForms windows through their controls, and AnswerDialogs plays the user for the
 * modal dialogs. The main window test checks two collectors, runs them, pumps messages until Run
 * is enabled again, then saves through the save dialog. The launcher test adds a tool while the
 * worker thread is between tools to check that it still runs. The last test runs the command line
 * without /quiet and checks both the save prompt and the message box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using IEDiagDLL;
using IEDiagEXE;
using Xunit;

namespace IEDiag.Tests
{
    /// <summary>
    /// The windows, driven through their own controls under Xvfb.
    /// </summary>
    public class WindowTests
    {
        /// <summary>
        /// Answers the modal dialogs as a user would: the save dialog gets the file name and Save,
        /// a message box gets OK, counted in messageBoxes. Dispose the timer to stop.
        /// </summary>
        internal static Timer AnswerDialogs(string fileName, List<Form> messageBoxes)
        {
            // A WinForms timer only ticks while a message loop runs, such as the one a modal
            // dialog runs inside PerformClick.
            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += delegate
            {
                // OpenForms is copied first because clicking a button can close a form and change
                // the collection mid-loop.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    List<Control> controls = AllControls(form).ToList();
                    // "&Save" covers a button whose text carries a mnemonic ampersand.
                    Button save = controls.OfType<Button>().FirstOrDefault(b => b.Text == "Save" || b.Text == "&Save");
                    if (form.Text == "Save Report" && save != null)
                    {
                        // The file name box is the combo box whose default text starts with
                        // "IEDiag_".
                        controls.OfType<ComboBox>().First(c => c.Text.StartsWith("IEDiag_")).Text = fileName;
                        save.PerformClick();
                    }
                    Button ok = controls.OfType<Button>().FirstOrDefault(b => b.Text == "OK");
                    // A message box is a form titled IEDiag with an OK button and at most four
                    // controls in all, so the main window, which has more controls, is not taken
                    // for one.
                    if (form.Text == "IEDiag" && ok != null && controls.Count <= 4)
                    {
                        messageBoxes.Add(form);
                        ok.PerformClick();
                    }
                }
            };
            timer.Start();
            return timer;
        }

        /// <summary>
        /// Walks the controls depth first, each parent before its children.
        /// </summary>
        private static IEnumerable<Control> AllControls(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control grandChild in AllControls(child))
                    yield return grandChild;
            }
        }

        [Fact]
        public void MainWindowRunsTheChosenCollectorsAndSavesTheReport()
        {
            IEDiagEngine engine = new IEDiagEngine();
            engine.Initialize();
            MainForm form = new MainForm(engine);
            form.Show();
            // Items read as type, a colon and the tool name; hidden tools are not listed.
            List<string> items = form.m_toolList.Items.Cast<object>().Select(i => i.ToString()).ToList();
            Assert.Contains("Mechanic: Re-Register DLLs", items);
            Assert.DoesNotContain("CaptureTool: Comment Capture", items);

            // IndexOf returns -1 for a missing name, and SetItemChecked then throws, failing the
            // test.
            form.m_toolList.SetItemChecked(items.IndexOf("DataCollector: Security Settings"), true);
            form.m_toolList.SetItemChecked(items.IndexOf("DataCollector: Set-up Information"), true);
            // The run goes on in the background with Run disabled; pumping messages lets results
            // arrive, waiting up to 60 seconds for Run to be enabled again.
            form.m_runButton.PerformClick();
            DateTime deadline = DateTime.Now.AddSeconds(60);
            while (!form.m_runButton.Enabled && DateTime.Now < deadline)
                Application.DoEvents();
            // Results appear in the order the tools were checked.
            Assert.Equal(new object[] { "Security Settings: finished", "Set-up Information: finished" }, form.m_resultList.Items.Cast<object>().ToArray());
            Assert.Equal("Tool [Set-up Information] Finished", form.m_statusLabel.Text);

            string file = CommandLineTests.TempFile(".xml");
            // Disposing the timer at the end of the using block stops the answering once Save
            // returns.
            using (AnswerDialogs(file, new List<Form>()))
            {
                form.m_saveButton.PerformClick();
            }
            form.Close();

            XmlDocument report = new XmlDocument();
            report.Load(file);
            File.Delete(file);
            // Only the two tools that were run are recorded in the report.
            Assert.Equal(2, report.SelectNodes("/IEDiag/Engine/ToolsRun/Tool").Count);
            Assert.NotNull(report.SelectSingleNode("/IEDiag/DataCollectors/DataCollector[@Name='Security Settings']"));
        }

        [Fact]
        public void LauncherRunsToolsAddedAsItsQueueEmpties()
        {
            IEDiagEngine engine = new IEDiagEngine();
            engine.Initialize();
            List<IEToolDetails> collectors = engine.GetDataCollectors().Cast<IEToolDetails>().ToList();
            IEToolDetails first = collectors.Single(c => c.Name == "Registry Settings");
            IEToolDetails second = collectors.Single(c => c.Name == "Set-up Information");
            AsynchronousToolLauncher launcher = new AsynchronousToolLauncher(engine);
            List<string> ended = new List<string>();
            System.Threading.ManualResetEvent firstEnded = new System.Threading.ManualResetEvent(false);
            System.Threading.ManualResetEvent queueLocked = new System.Threading.ManualResetEvent(false);
            // The handler runs on the launcher's worker thread: it signals the first end, then
            // blocks until the test holds the launcher's lock, so the worker is paused between
            // tools.
            launcher.ToolEnded += delegate(object sender, AsynchronousToolLauncher.ToolEndedEventArgs e)
            {
                lock (ended)
                    ended.Add(e.Tool.Name);
                firstEnded.Set();
                queueLocked.WaitOne();
            };

            // The second tool is added while the worker, done with the first, waits for the queue.
            launcher.LaunchTools(new IEToolDetails[] { first });
            Assert.True(firstEnded.WaitOne(60000));
            // While the launcher object's lock is held, the worker is released and given 500 ms to
            // move on, and the second tool is queued.
            lock (launcher)
            {
                queueLocked.Set();
                System.Threading.Thread.Sleep(500);
                launcher.LaunchTools(new IEToolDetails[] { second });
            }
            DateTime deadline = DateTime.Now.AddSeconds(30);
            while (ended.Count < 2 && DateTime.Now < deadline)
                System.Threading.Thread.Sleep(50);
            // The second tool must run after the first even though it was added while the worker
            // was between tools.
            Assert.Equal(new string[] { first.Name, second.Name }, ended);
        }

        [Fact]
        public void CommandLineWithoutQuietAsksForTheFileAndSaysWhereItWent()
        {
            string file = CommandLineTests.TempFile(".xml");
            List<Form> messageBoxes = new List<Form>();
            using (AnswerDialogs(file, messageBoxes))
            {
                // Without /quiet the program asks for the file name through the save dialog and
                // then reports where the file went in one message box.
                CommandLineTests.Run("/dc", "System");
            }

            Assert.True(File.Exists(file));
            File.Delete(file);
            Assert.Single(messageBoxes);
        }
    }
}
