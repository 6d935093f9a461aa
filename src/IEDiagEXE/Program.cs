/*
 * Starts IEDiag either as a window or as a command-line run. With no arguments, the engine is
 * initialized and MainForm runs until it closes. Otherwise the arguments are parsed first, and
 * only valid arguments lead to engine initialization. Then the tools are either listed or run. A
 * command-line run picks tools by matching the parser's regex lists against tool names and runs
 * them one by one on this thread, with an optional status dialog. It then saves the report, and
 * the save result becomes the exit code: 0 for saved, 1 otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using IEDiagDLL;

namespace IEDiagEXE
{
    /// <summary>
    /// The start of IEDiag.exe: the main window without arguments, otherwise the command line.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Windows Forms and the common save dialog need a single-threaded apartment.
        /// </summary>
        [STAThread]
        internal static int Main(string[] args)
        {
            IEDiagEngine engine = new IEDiagEngine();
            CommandLineParser parser = new CommandLineParser();

            // The windowed path always exits with 0, whatever happened in the window.
            if (args.Length == 0)
            {
                engine.Initialize();
                Application.EnableVisualStyles();
                Application.Run(new MainForm(engine));
                return 0;
            }

            // Parsing comes before Initialize, so bad arguments print the usage text and exit with
            // 1 without initializing the engine.
            if (!parser.ParseArgs(args))
            {
                Console.WriteLine(parser.GetUsage());
                return 1;
            }

            engine.Initialize();

            // Listing tools ends the run without running or saving anything.
            if (parser.ShowTools)
            {
                PrintTools(engine);
                return 0;
            }

            return RunTools(engine, parser) ? 0 : 1;
        }

        private static void PrintTools(IEDiagEngine engine)
        {
            List<IEToolDetails> tools = new List<IEToolDetails>();
            tools.AddRange(engine.GetDataCollectors());
            tools.AddRange(engine.GetTroubleShooters());
            tools.AddRange(engine.GetMechanics());
            tools.AddRange(engine.GetCaptures());

            foreach (IEToolDetails tool in tools)
            {
                // Hidden tools are left out. Each line holds type, name and description separated
                // by tabs.
                if (!tool.IsHidden)
                    Console.WriteLine(tool.ToolType + "\t" + tool.Name + "\t" + tool.Description);
            }
        }

        /// <summary>
        /// Without /dc every data collector runs; /ts and /cap run only the tools they name.
        /// </summary>
        private static bool RunTools(IEDiagEngine engine, CommandLineParser parser)
        {
            // Mechanics are never selected on the command line. Data collectors are all taken when
            // none were named; troubleshooters and captures are taken only if a pattern matches.
            List<IEToolDetails> tools = new List<IEToolDetails>();
            foreach (IEToolDetails tool in engine.GetDataCollectors())
            {
                if (!parser.DataCollectorsSpecified || Matches(tool, parser.DataCollectorList))
                    tools.Add(tool);
            }
            foreach (IEToolDetails tool in engine.GetTroubleShooters())
            {
                // With an empty troubleshooter list, Matches returns false for every tool, so none
                // run.
                if (Matches(tool, parser.TroubleshooterList))
                    tools.Add(tool);
            }
            List<IEToolDetails> captures = new List<IEToolDetails>();
            foreach (IEToolDetails tool in engine.GetCaptures())
            {
                if (Matches(tool, parser.CaptureToolList))
                    captures.Add(tool);
            }

            StatusForm status = null;
            // Quiet mode shows no windows, so there is neither a status dialog nor a final alert.
            if (!parser.RunQuiet)
            {
                status = new StatusForm(engine);
                UserInteractionUtils.ShowFormAndReturn(status);
                // Polls every 10 ms until the handle exists. StatusForm drops status updates
                // before then, and the later Invoke that closes it needs the handle.
                while (!status.IsHandleCreated)
                    Thread.Sleep(10);
            }

            // Each tool runs in list order and to completion before the next one starts. Captures
            // are launched only after all tools have finished.
            foreach (IEToolDetails tool in tools)
                engine.RunIEDiagTool(tool);
            if (captures.Count > 0)
                engine.LaunchCaptureTools(captures);

            if (status != null)
                status.Invoke(new MethodInvoker(status.Close));

            IEDiagLogType logType = parser.LogType;
            string fileName = parser.FileName;
            if (parser.PromptForFilename)
            {
                // A quiet run cannot show a dialog, so the report goes to the desktop as IEDiag
                // plus an extension. For example, XMLZip gives IEDiag.zip, XMLCAB gives IEDiag.cab
                // and any other type gives IEDiag.xml.
                if (parser.RunQuiet)
                {
                    string extension = (logType == IEDiagLogType.XMLCAB) ? ".cab" : (logType == IEDiagLogType.XMLZip) ? ".zip" : ".xml";
                    fileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "IEDiag" + extension);
                }
                else if (UserInteractionUtils.PromptForSave(out logType, out fileName) != DialogResult.OK)
                {
                    // A cancelled dialog saves nothing and makes Main return 1.
                    return false;
                }
            }

            bool saved = engine.SaveLogFile(logType, fileName);
            if (!parser.RunQuiet)
                UserInteractionUtils.Alert("IEDiag has finished running. The report was saved to " + fileName + ".");
            return saved;
        }

        private static bool Matches(IEToolDetails tool, List<Regex> patterns)
        {
            // True when any pattern finds a match anywhere in the tool name; an unanchored pattern
            // also matches part of a name. An empty list gives false.
            return patterns.Exists(pattern => pattern.IsMatch(tool.Name));
        }
    }
}
