/*
 * Drives IEDiagEXE.Program.Main with command line switches and checks its exit code, its console
 * output and the report it writes, and also calls CommandLineParser directly. Run swaps
 * Console.Out for a StringWriter around a call that must return 0 and returns what was printed.
 * TempFile gives unique temp paths, and the other test classes use both helpers.
 */
using System;
using System.IO;
using System.Xml;
using IEDiagDLL;
using Xunit;

namespace IEDiag.Tests
{
    public class CommandLineTests
    {
        internal static string Run(params string[] args)
        {
            TextWriter original = Console.Out;
            StringWriter output = new StringWriter();
            // Console.Out is process-wide, so it is captured only for the span of the call.
            Console.SetOut(output);
            try
            {
                Assert.Equal(0, IEDiagEXE.Program.Main(args));
            }
            finally
            {
                // Restoring in finally means a failed assertion can't leave later tests writing
                // into this StringWriter.
                Console.SetOut(original);
            }
            return output.ToString();
        }

        internal static string TempFile(string extension)
        {
            // The "N" format gives 32 hex digits with no dashes; the extension is appended as
            // given, so "" yields a bare name usable as a folder.
            return Path.Combine(Path.GetTempPath(), "iediag-test-" + Guid.NewGuid().ToString("N") + extension);
        }

        [Fact]
        public void ToolsListsTheVisibleToolsOfTheEngine()
        {
            string output = Run("/tools");
            // /tools prints one line per visible tool as type, tab, name, tab; hidden tools such
            // as Comment Capture are left out.
            Assert.Contains("DataCollector\tRegistry Settings\t", output);
            Assert.Contains("CaptureTool\tProcess Logger\t", output);
            Assert.DoesNotContain("Comment Capture", output);
        }

        [Fact]
        public void QuietRunSavesSystemInformationFromTheRegistry()
        {
            string file = TempFile(".xml");
            // The value "System" after /dc is enough to select the System Information collector.
            Run("/quiet", "/dc", "System", "/out", file);

            XmlDocument report = new XmlDocument();
            report.Load(file);
            XmlNode version = report.SelectSingleNode("/IEDiag/DataCollectors/DataCollector[@Name='System Information']//Property[@name='IE Version (reg)']/Value");
            Assert.Equal("8.0.6001.18702", version.InnerText);
            // A collector that throws still lets the report be written, so the absence of
            // ToolExceptions entries is checked separately.
            Assert.Empty(report.SelectNodes("//ToolExceptions/Exception"));
            File.Delete(file);
        }

        [Fact]
        public void BadSwitchPrintsTheUsage()
        {
            StringWriter output = new StringWriter();
            TextWriter original = Console.Out;
            Console.SetOut(output);
            try
            {
                // /dc with no value after it is a parse error, so Main returns 1 and prints the
                // usage text instead of running.
                Assert.Equal(1, IEDiagEXE.Program.Main(new string[] { "/dc" }));
            }
            finally
            {
                Console.SetOut(original);
            }
            Assert.StartsWith("Usage:", output.ToString());
        }

        [Fact]
        public void ParserRulesForSwitchesAndFormats()
        {
            CommandLineParser parser = new CommandLineParser();
            // Switches may start with - or /, in any case; the later /cab wins over -ZIP; with no
            // /out the user is prompted; /dc "" counts as specified with an empty list; /ts splits
            // on ';'.
            Assert.True(parser.ParseArgs(new string[] { "-ZIP", "/cab", "/ts", "trace;net*", "/dc", "" }));
            Assert.Equal(IEDiagLogType.XMLCAB, parser.LogType);
            Assert.True(parser.PromptForFilename);
            Assert.True(parser.DataCollectorsSpecified);
            Assert.Empty(parser.DataCollectorList);
            Assert.Equal(2, parser.TroubleshooterList.Count);
            // Assert.Matches takes the pattern first, so the second troubleshooter entry, from
            // "net*", must be a pattern that matches Networking.
            Assert.Matches(parser.TroubleshooterList[1], "Networking");
            Assert.False(parser.CaptureToolSpecified);

            parser = new CommandLineParser();
            // An unknown switch makes ParseArgs return false, yet /zip before it and /out after it
            // still take effect.
            Assert.False(parser.ParseArgs(new string[] { "/zip", "/unknown", "/out", "r.zip" }));
            Assert.Equal(IEDiagLogType.XMLZip, parser.LogType);
            Assert.Equal("r.zip", parser.FileName);
            Assert.False(parser.DataCollectorsSpecified);
        }
    }
}
