/*
 * Checks each data collector's section of the XML report, the Networking collector against a local
 * proxy, the CAB and gzip packages, and the Re-Register DLLs mechanic. RunQuiet runs the quiet
 * command line for the named collectors, loads the report from a temp file, deletes the file and
 * fails if any tool logged an exception. Section picks one named tool's section out of whichever
 * category holds it. The networking and CAB tests change process-wide settings and put them back
 * in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using IEDiagDLL;
using Microsoft.Win32;
using Xunit;

namespace IEDiag.Tests
{
    /// <summary>
    /// The data collectors, the mechanic and the report formats, run on the Windows stand-in.
    /// </summary>
    public class EngineJobTests
    {
        /// <summary>
        /// Runs the program as a user does: /quiet, the tools named, and the report to a file.
        /// </summary>
        internal static XmlDocument RunQuiet(string dataCollectors)
        {
            string file = CommandLineTests.TempFile(".xml");
            CommandLineTests.Run("/quiet", "/dc", dataCollectors, "/out", file);
            XmlDocument report = new XmlDocument();
            report.Load(file);
            File.Delete(file);
            // An exception inside a tool still leaves a report behind, so every run is also
            // checked for ToolExceptions entries.
            Assert.Empty(report.SelectNodes("//ToolExceptions/Exception"));
            return report;
        }

        private static XmlNode Section(XmlDocument report, string toolName, string section)
        {
            // The two wildcards match any category element and any tool element beneath it, so
            // only the Name attribute selects; toolName goes into the XPath inside single quotes
            // and must not contain one.
            return report.SelectSingleNode("/IEDiag/*/*[@Name='" + toolName + "']/" + section);
        }

        [Fact]
        public void RegistrySettingsDumpsTheIEKeysAndTheirSubkeys()
        {
            XmlNode data = Section(RunQuiet("Registry"), "Registry Settings", "Data");
            // The collector writes key paths with the hive in capitals and the rest in lower case,
            // and the checks use the same form.
            Assert.NotNull(data.SelectSingleNode(".//RegKey[@Name='HKEY_LOCAL_MACHINE\\software\\microsoft\\internet explorer']/RegValue[@Name='Version']"));
            Assert.NotNull(data.SelectSingleNode(".//RegKey[@Name='HKEY_LOCAL_MACHINE\\software\\microsoft\\windows\\currentversion\\internet settings\\zones\\3']"));
            Assert.NotNull(data.SelectSingleNode(".//RegKey[@Name='HKEY_USERS\\.default\\software\\microsoft\\windows\\currentversion\\internet settings']"));
        }

        [Fact]
        public void AddOnsEnumeratorListsEachAddOnWithItsDetails()
        {
            XmlNode data = Section(RunQuiet("Add-ons"), "Add-ons Enumerator", "Data");
            // Sorting the AddOnType values makes the check independent of enumeration order; it
            // expects exactly one add-on of each of the four types.
            string[] types = data.SelectNodes(".//Add-on").Cast<XmlElement>().Select(e => e.GetAttribute("AddOnType")).OrderBy(t => t).ToArray();
            Assert.Equal(new string[] { "ActiveX Control", "Browser Extension", "Browser Helper Object", "Toolbar" }, types);

            XmlElement helper = (XmlElement)data.SelectSingleNode(".//Add-on[@Name='Sample Helper']");
            Assert.Equal("Add-on has been used by Internet Explorer", helper.SelectSingleNode("Usage").InnerText);
            Assert.NotNull(helper.SelectSingleNode("RegDump/RegKey[@Name='HKEY_CLASSES_ROOT\\sample.helper.1']"));
            // FileFound holds the strings TRUE or FALSE, not a boolean.
            Assert.Equal("TRUE", ((XmlElement)helper.SelectSingleNode("FileInformation/File")).GetAttribute("FileFound"));
        }

        [Fact]
        public void SetupInformationCopiesTheLogsThatExist()
        {
            XmlNode data = Section(RunQuiet("Set-up"), "Set-up Information", "Data");
            // The Data text names the logs that could not be found, so logs that exist must be
            // absent from it and missing ones present.
            string missing = data.InnerText;
            Assert.DoesNotContain("ie8.log", missing);
            Assert.DoesNotContain("WindowsUpdate.log", missing);
            Assert.Contains("ie8_main.log", missing);
            Assert.Contains("brndlog.txt", missing);
        }

        [Fact]
        public void DxDiagReportIsInTheDataSection()
        {
            XmlNode data = Section(RunQuiet("DxDiag"), "DxDiag", "Data");
            Assert.NotNull(data.SelectSingleNode("DxDiag/SystemInformation/OperatingSystem"));
        }

        [Fact]
        public void EventLogListsOnlyTheIEEntries()
        {
            XmlNode data = Section(RunQuiet("Event Log"), "Event Log Information", "Data");
            // The faulting module name comes from the Application Error entry.
            Assert.Equal("mshtml.dll", ((XmlElement)data.SelectSingleNode(".//FaultingModule")).GetAttribute("Name"));
            Assert.Contains("iexplore", data.InnerText);
            // The Service Control Manager entry about the Print Spooler has nothing to do with
            // Internet Explorer and must be filtered out.
            Assert.DoesNotContain("Print Spooler", data.InnerText);
        }

        [Fact]
        public void FileInformationReportsTheIE8List()
        {
            XmlNode data = Section(RunQuiet("File Information"), "File Information", "Data");
            XmlElement mshtml = (XmlElement)data.SelectSingleNode(".//File[contains(@Name, 'mshtml.dll')]");
            Assert.Equal("TRUE", mshtml.GetAttribute("FileFound"));
            Assert.Contains("8.0.6001.18702", mshtml.InnerText);
            XmlElement missing = (XmlElement)data.SelectSingleNode(".//File[contains(@Name, 'licmgr10.dll')]");
            // A file on the IE8 list that isn't installed is still reported, with FileFound set to
            // FALSE.
            Assert.Equal("FALSE", missing.GetAttribute("FileFound"));
        }

        [Fact]
        public void SecuritySettingsEndsInItsOwnResult()
        {
            XmlNode data = Section(RunQuiet("Security"), "Security Settings", "Data");
            // The collector must finish on its own result, here exactly four
            // MissingParentDirectory entries, rather than failing.
            Assert.Equal(4, data.SelectNodes(".//MissingParentDirectory").Count);
        }

        [Fact]
        public void NetworkingDownloadsThroughTheFixedProxy()
        {
            // A one-shot HTTP proxy: it takes one connection and answers "proxied" plus the
            // request target, which in a proxy request is the absolute URL, so the reply shows
            // which URL went through it.
            TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            Thread server = new Thread(() =>
            {
                using (TcpClient client = proxy.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    byte[] request = new byte[4096];
                    // A single Read is taken as the whole request line; Split(' ')[1] is the
                    // target in "GET target HTTP/1.x".
                    string text = Encoding.ASCII.GetString(request, 0, stream.Read(request, 0, request.Length));
                    byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Type: text/plain\r\n\r\nproxied " + text.Split(' ')[1]);
                    stream.Write(reply, 0, reply.Length);
                }
            });
            // A background thread doesn't keep the test process alive if no client ever connects.
            server.IsBackground = true;
            server.Start();

            using (RegistryKey settings = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true))
            {
                object saved = settings.GetValue("ProxyServer");
                // Points the current user's ProxyServer at the listener; the old value is written
                // back in finally.
                settings.SetValue("ProxyServer", "127.0.0.1:" + ((IPEndPoint)proxy.LocalEndpoint).Port);
                try
                {
                    XmlNode data = Section(RunQuiet("Networking"), "Networking", "Data/NetworkData");
                    Assert.NotNull(data.SelectSingleNode("NetworkProperties/IPConfigAll"));
                    Assert.NotNull(data.SelectSingleNode("NetworkProperties/RoutingTable"));
                    Assert.Equal("0x1", data.SelectSingleNode("SWPADInformation/ProxySettingsDefaultConnection/ProxyDetectionFlags").InnerText);
                    Assert.NotNull(data.SelectSingleNode("SWPADInformation/WpadDiagnostics/FullDetection"));
                    // Only the download forced through the fixed proxy reaches the listener; the
                    // one using default settings must fail.
                    Assert.Equal("proxied http://www.windowsupdate.com", data.SelectSingleNode("NetworkDiagnostics/WinInetDownload[@Proxy='Fixed']").InnerText);
                    Assert.Equal("WinINET download failed.", data.SelectSingleNode("NetworkDiagnostics/WinInetDownload[@Proxy='Default']").InnerText);
                    Assert.Contains("TCP Global Parameters", data.SelectSingleNode("NetworkDiagnostics/TcpGlobalParameters").InnerText);
                    Assert.Contains("Operational mode", data.SelectSingleNode("NetworkDiagnostics/FirewallConfiguration").InnerText);
                    Assert.Contains("Winsock Catalog", data.SelectSingleNode("NetworkDiagnostics/WinsockCatalog").InnerText);
                }
                finally
                {
                    settings.SetValue("ProxyServer", saved);
                    // Stopping the listener also frees the server thread if it is still blocked in
                    // AcceptTcpClient.
                    proxy.Stop();
                }
            }
        }

        [Fact]
        public void CabPackageHoldsTheReportAndTheToolsFiles()
        {
            // %temp% has a space in it, as under a profile whose name has one.
            string temp = Environment.GetEnvironmentVariable("temp");
            // The " temp" suffix makes a folder name that ends in a space and a word, so the path
            // has a space in it.
            string spacedTemp = CommandLineTests.TempFile(" temp");
            Directory.CreateDirectory(spacedTemp);
            // Only this process's environment changes; it is restored and the folder removed in
            // finally even when the run fails.
            Environment.SetEnvironmentVariable("temp", spacedTemp);
            string cab = CommandLineTests.TempFile(".cab");
            try
            {
                CommandLineTests.Run("/quiet", "/dc", "Set-up", "/cab", "/out", cab);
            }
            finally
            {
                Environment.SetEnvironmentVariable("temp", temp);
                Directory.Delete(spacedTemp, true);
            }
            string listing = CaptureSessionTests.Output("gcab", "-t \"" + cab + "\"");
            Assert.Contains("IEDiag.xml", listing);
            // ie8.log is a file the Set-up collector copies, so it must sit in the cabinet next to
            // the report.
            Assert.Contains("ie8.log", listing);
            File.Delete(cab);
        }

        [Fact]
        public void ZipWritesAGzipOfTheReportToAPathWithoutADot()
        {
            // A path with no extension checks that the zip writer doesn't rely on finding a dot to
            // build its file name.
            string zip = Path.Combine(Path.GetTempPath(), "iediag-zip-" + Guid.NewGuid().ToString("N"));
            // An empty /dc list still produces the System Information section, which is checked
            // below.
            CommandLineTests.Run("/quiet", "/dc", "", "/zip", "/out", zip);
            XmlDocument report = new XmlDocument();
            // The /zip format is a gzip stream of the XML report, so it is read with GZipStream
            // rather than as a zip archive.
            using (GZipStream stream = new GZipStream(File.OpenRead(zip), CompressionMode.Decompress))
            {
                report.Load(stream);
            }
            Assert.NotNull(report.SelectSingleNode("/IEDiag/DataCollectors/DataCollector[@Name='System Information']"));
            File.Delete(zip);
        }

        [Fact]
        public void ReRegisterDllsRunsThroughTheEngine()
        {
            IEDiagEngine engine = new IEDiagEngine();
            engine.Initialize();
            // Single fails the test if the mechanic is missing or listed twice.
            MechanicDetails mechanic = engine.GetMechanics().Single(m => m.Name == "Re-Register DLLs");
            // The mechanic is run straight through the engine, without the command line or a
            // launcher.
            Assert.True(engine.RunIEDiagTool(mechanic));

            string file = CommandLineTests.TempFile(".xml");
            engine.SaveLogFile(IEDiagLogType.XMLRaw, file);
            XmlDocument report = new XmlDocument();
            report.Load(file);
            File.Delete(file);
            string section = report.SelectSingleNode("/IEDiag/Mechanics/Mechanic[@Name='Re-Register DLLs']").InnerText;
            Assert.Contains("mshtml.dll", section);
            // The section must name mshtml.dll and must not name browseui.dll.
            Assert.DoesNotContain("browseui.dll", section);
        }
    }
}
