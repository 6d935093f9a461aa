using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using IEDiagDLL;
using Xunit;

namespace IEDiag.Tests
{
    /// <summary>
    /// The capture session: the engine opens CACaptureUI through CaptureManager, and the page's
    /// Start and Stop callbacks drive the capture tools.
    /// </summary>
    public class CaptureSessionTests
    {
        [Fact]
        public void StartAndStopFromThePageWriteTheCaptureSections()
        {
            IEDiagEngine engine = new IEDiagEngine();
            engine.Initialize();
            List<IEToolDetails> captures = engine.GetCaptures().Where(c => !c.IsHidden).Cast<IEToolDetails>().ToList();
            Assert.Equal(new string[] { "Network Capture", "Process Logger" }, captures.Select(c => c.Name).OrderBy(n => n).ToArray());

            bool started = false;
            Timer timer = new Timer();
            timer.Interval = 50;
            timer.Tick += delegate
            {
                CACaptureUI page = Application.OpenForms.OfType<CACaptureUI>().FirstOrDefault();
                if (page == null || started)
                    return;
                started = true;
                timer.Stop();
                Assert.True(page.QuestionsPageStartButtonOnClick());
                Assert.True(page.QuestionsPageStopButtonOnClick());
                page.Close();
            };
            timer.Start();
            engine.LaunchCaptureTools(captures);
            Assert.True(started);

            string file = CommandLineTests.TempFile(".xml");
            engine.SaveLogFile(IEDiagLogType.XMLRaw, file);
            XmlDocument report = new XmlDocument();
            report.Load(file);
            File.Delete(file);

            XmlNode logger = report.SelectSingleNode("/IEDiag/CaptureTools/CaptureTool[@Name='Process Logger']");
            Assert.NotNull(logger.SelectSingleNode("SolicitedData/ProcessLogInformation[@StartTime]"));
            Assert.Contains("Could not start the process watcher", logger.SelectSingleNode("Errors/ProcessLogErrors").InnerText);
            XmlNode network = report.SelectSingleNode("/IEDiag/CaptureTools/CaptureTool[@Name='Network Capture']");
            Assert.NotNull(network.SelectSingleNode("Errors/NetCaptureErrors"));
            Assert.Equal(2, report.SelectNodes("/IEDiag/Engine/ToolsRun/Tool[@Type='CaptureTool']").Count);
        }
    }
}
