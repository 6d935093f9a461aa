/*
 * Runs a whole capture session through the engine and checks the saved CAB package. A WinForms
 * timer waits for the CACaptureUI page that LaunchCaptureTools opens. It then presses Start, makes
 * one loopback TCP connection so the network capture has traffic, presses Stop and closes the
 * page. After LaunchCaptureTools returns, the package is listed and unpacked with gcab, the
 * capture file is read back with tcpdump, and the report's capture sections are checked. Output
 * runs an external program and returns its standard output, and EngineJobTests uses it too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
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
            // Initialize has to run before the engine can list its tools with GetCaptures.
            engine.Initialize();
            // Hidden captures are dropped, so only the visible tools are launched; the names are
            // sorted so the check doesn't depend on the order GetCaptures returns them in.
            List<IEToolDetails> captures = engine.GetCaptures().Where(c => !c.IsHidden).Cast<IEToolDetails>().ToList();
            Assert.Equal(new string[] { "Network Capture", "Process Logger" }, captures.Select(c => c.Name).OrderBy(n => n).ToArray());

            // Port 0 lets the system pick a free loopback port; that number later identifies this
            // connection in the tcpdump output.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            bool started = false;
            // This is the WinForms Timer, whose Tick only runs while a message loop is pumping, so
            // the presses happen inside LaunchCaptureTools while it shows the page.
            Timer timer = new Timer();
            timer.Interval = 50;
            timer.Tick += delegate
            {
                CACaptureUI page = Application.OpenForms.OfType<CACaptureUI>().FirstOrDefault();
                // Ticks before the page opens do nothing; the started flag and timer.Stop keep an
                // already queued tick from running the session a second time.
                if (page == null || started)
                    return;
                started = true;
                timer.Stop();
                Assert.True(page.QuestionsPageStartButtonOnClick());
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    // Accepting and closing the server side completes the exchange on both ends
                    // between Start and Stop.
                    listener.AcceptTcpClient().Close();
                }
                Assert.True(page.QuestionsPageStopButtonOnClick());
                // Closing the page is what lets LaunchCaptureTools return; without it the test
                // would hang there.
                page.Close();
            };
            timer.Start();
            engine.LaunchCaptureTools(captures);
            listener.Stop();
            // If the page never opened, started stays false and the test fails here rather than on
            // the package checks.
            Assert.True(started);

            string cab = CommandLineTests.TempFile(".cab");
            string folder = CommandLineTests.TempFile("");
            engine.SaveLogFile(IEDiagLogType.XMLCAB, cab);
            // gcab -t lists the names of the files in the cabinet.
            Assert.Contains("wi_unif.etl", Output("gcab", "-t \"" + cab + "\""));
            Directory.CreateDirectory(folder);
            Output("gcab", "-x -C \"" + folder + "\" \"" + cab + "\"");
            Assert.Contains("127.0.0.1." + port, Output("tcpdump", "-nn -r \"" + Path.Combine(folder, "wi_unif.etl") + "\""));
            XmlDocument report = new XmlDocument();
            // The report is loaded into memory before the package and folder are deleted, so the
            // checks below run on the loaded copy.
            report.Load(Path.Combine(folder, "IEDiag.xml"));
            File.Delete(cab);
            Directory.Delete(folder, true);

            XmlNode logger = report.SelectSingleNode("/IEDiag/CaptureTools/CaptureTool[@Name='Process Logger']");
            Assert.NotNull(logger.SelectSingleNode("SolicitedData/ProcessLogInformation[@StartTime]"));
            // The Process Logger still writes its StartTime even when its process watcher fails to
            // start, and it reports that failure in its Errors section.
            Assert.Contains("Could not start the process watcher", logger.SelectSingleNode("Errors/ProcessLogErrors").InnerText);
            Assert.Null(report.SelectSingleNode("/IEDiag/CaptureTools/CaptureTool[@Name='Network Capture']/Errors/NetCaptureErrors"));
            // Both visible capture tools must be recorded as run in the engine's own section.
            Assert.Equal(2, report.SelectNodes("/IEDiag/Engine/ToolsRun/Tool[@Type='CaptureTool']").Count);
        }

        internal static string Output(string program, string arguments)
        {
            // Redirecting standard output needs UseShellExecute false; reading to the end before
            // WaitForExit keeps the child from blocking on a full pipe.
            Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }
}
