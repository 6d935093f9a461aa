/*
 * Turns the program's command-line arguments into settings that callers read through properties:
 * the output log type, the output file name, the quiet and tool-listing flags, and one list of
 * case-insensitive name patterns per tool category. ParseArgs is the single entry point. It walks
 * the arguments once and sets fields as switches are met, then derives the log type and the
 * prompt-for-filename flag after the loop, so the properties hold meaningful values only after it
 * has run. Tool lists given to /dc, /ts and /cap pass through ProcessToolsList, which turns each
 * semicolon-separated name into a Regex. GetUsage returns the help text and does not depend on
 * parsing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace IEDiagDLL
{
    class CommandLineParser
    {
        /// <summary>
        /// Set only by /out and stays null otherwise, which ParseArgs turns into PromptForFilename
        /// being true.
        /// </summary>
        private String m_fileName;
        /// <summary>
        /// Derived at the end of ParseArgs from the /cab and /zip switches.
        /// </summary>
        private IEDiagLogType m_logType;
 
        public IEDiagLogType LogType
        {
            get { return m_logType; }
        }

        public string FileName
        {
            get { return m_fileName; }
        }

        private bool m_fPromptForFilename;
        public bool PromptForFilename
        {
            get { return m_fPromptForFilename; }
        }

        /// <summary>
        /// Patterns from /dc; each holds one tool name with * widened to .* and is matched without
        /// regard to case.
        /// </summary>
        private List<Regex> m_dcList = new List<Regex>();

        private List<Regex> m_tsList = new List<Regex>();
        private List<Regex> m_mechList = new List<Regex>();
        private List<Regex> m_captrList = new List<Regex>();

        private bool m_fRunQuiet;
        public bool RunQuiet
        {
            get { return m_fRunQuiet; }
        }

        private bool m_showTools;
        public bool ShowTools
        {
            get { return m_showTools; }
        }


        /// <summary>
        /// True once /dc has been seen, even with an empty list; that is how "" can select no data
        /// collectors, because an empty m_dcList alone looks the same as no /dc at all.
        /// </summary>
        private bool m_dcSpecified;
        public bool DataCollectorsSpecified
        {
            get { return m_dcSpecified; }
        }

        private bool m_tsSpecified;
        public bool TroubleshootersSpecified
        {
            get { return m_tsSpecified; }
        }

        private bool m_mechSpecified;
        public bool MechanicsSpecified
        {
            get { return m_mechSpecified; }
        }

        private bool m_captrSpecified;
        public bool CaptureToolSpecified
        {
            get { return m_captrSpecified; }
        }

        /// <summary>
        /// Returns a new list on each call, so callers can change it without touching the parser's
        /// own list; the Regex objects inside are shared.
        /// </summary>
        public List<Regex> DataCollectorList
        {
            get { return new List<Regex>(m_dcList); }
        }

        public List<Regex> TroubleshooterList
        {
            get { return new List<Regex>(m_tsList); }
        }

        public List<Regex> MechanicList
        {
            get { return new List<Regex>(m_mechList); }
        }

        public List<Regex> CaptureToolList
        {
            get { return new List<Regex>(m_captrList); }
        }
        
        public CommandLineParser()
        {           
        }

        public string GetUsage()
        {
            String usage =
                "Usage:\n" +
                "\n" +
                "iediag\n" +
                "iediag /tools\n" +
                "iediag [/dc \"...\"] [/ts \"...\"] [/cap \"...\"] [/xml] [/cab] [/out file]\n" +
                "\n" +
                "If no arguments are given, the UI is launched.\n" +
                "\n" +
                "/tools\t- shows the available tools that can be run.\n" +
                "\n" +
                "/quiet\t- Runs command line execution with no UI.\n" +
                "\n" +
                "/xml\t- the output log should be formatted as XML.\n" +
                "/cab\t- the output log should be compressed to a CAB file.\n" +
                "/out\t- specifies the file to save the output log to.\n" +
                "\n" +
                "/dc\t- specifies which data collector tools to run, with a semicolon-\n" +
                "\t   seperated list of tool names. An asterisk (*) may be used as a\n" +
                "\t   wildcard character in this list. To run no data collectors, supply \"\".\n" +
                "\t   If no /dc is supplied, all data collectors are run.\n" +
                "/ts\t- specifies which troubleshooter tools to run, similar to /dc.\n" +
                "\t   However, if no /ts is supplied, no troubleshooters are run.\n" +
                "/cap\t- specifies which capture tools to run, similar to /dc.\n" +
                "\t   However, if no /cap is supplied, no capture tools are run.\n" +
                "\n" +
                "The default format for the output log is uncompressed XML.\n" +
                "The default filename is IEDiag.* on the desktop.\n" +
                "\n" +
                "Examples:\n" +
                "\n" +
                "iediag /xml /cab /out iediag.cab\n" +
                "\tRuns all data collectors and saves the log to a compressed xml file.\n" +
                "iediag /dc \"dx;add\" /ts \"trace\"\n" +
                "\tRuns only the DxDiag and Add-ons data collectors with the Network Trace\n" +
                "\ttroubleshooter, and saves the log as default.\n" +
                "iediag /dc \"dx;add\"\n" +
                "\tRuns only the DxDiag and Add-ons data collectors with the Add-ons\n" +
                "\n" +
                "iediag /quiet /dc \"dx;add\"\n" +
                "\tRuns only the DxDiag and Add-ons data collectors with the Add-ons\n" +
                "\tand does not show status dialog or message box indicating execution as finished. ";
            
            return usage;
        }

        /// <summary>
        /// Returns false if any argument was unknown or a switch that takes a value came last with
        /// no value. Switches match without regard to case and may start with / or -. Example:
        /// {"/DC", "dx;add", "/cab"} sets DataCollectorsSpecified, adds the patterns dx and add,
        /// sets LogType to XMLCAB and, with no /out, sets PromptForFilename; the call returns true.
        /// </summary>
        public bool ParseArgs(String[] args)
        {
            bool fError = false;
            bool fXml = false;
            bool fCab = false;
            bool fZip = false;

            for (int i = 0; i < args.Length; i++)
            {
                
                // Invariant culture keeps the lowering independent of the user's locale, so switch
                // names compare the same everywhere.
                string argLower = args[i].ToLower(CultureInfo.InvariantCulture);
                
                switch (argLower)
                {
                    case "-xml":
                    case "/xml":
                        fXml = true;
                        break;
                    case "-cab":
                    case "/cab":
                        fCab = true;
                        break;
                    case "-zip":
                    case "/zip":
                        fZip = true;
                        break;
                    case "-out":
                    case "/out":
                        // The file name is the next argument; it is consumed here so the loop does
                        // not treat it as a switch.
                        i++;
                        if (i >= args.Length)
                        {
                            fError = true;
                            // This break leaves only the switch; the loop then ends because i is
                            // already past the last argument.
                            break;
                        }
                        m_fileName = args[i];
                        break;
                    case "-tools":
                    case "/tools":
                        m_showTools = true;
                        break;
                    case "-quiet":
                    case "/quiet":
                        m_fRunQuiet = true;
                        break;
                    case "-dc":
                    case "/dc":
                    case "-ts":
                    case "/ts":
                    case "-cap":
                    case "/cap":
                        // Consumes the tool list that follows the switch; repeating a switch adds
                        // more patterns to the same list.
                        i++;
                        if (i >= args.Length)
                        {
                            fError = true;
                            break;
                        }

                        // Strips the leading / or -, so one comparison per category covers both
                        // switch forms.
                        argLower = RemoveSwitchCharacter(argLower);
                        
                        if (argLower == "dc")
                        {
                            m_dcSpecified = true;
                            ProcessToolsList(args[i], m_dcList);
                        }

                        if (argLower == "ts")
                        {
                            m_tsSpecified = true;
                            ProcessToolsList(args[i], m_tsList);
                        }

                        if (argLower == "cap")
                        {
                            m_captrSpecified = true;
                            ProcessToolsList(args[i], m_captrList);
                        }

                        break;
                    default:
                        // An unknown argument marks failure but does not stop the loop, so later
                        // switches are still applied.
                        fError = true;
                        break;
                }
            }

            if (!fXml)
            {
                fXml = true;
            }

            // CAB takes precedence over ZIP when both are given; with neither, the raw XML type is
            // used.
            if (fCab)
            {
                m_logType = IEDiagLogType.XMLCAB;
            }
            else if (fZip)
            {
                m_logType = IEDiagLogType.XMLZip;
            }
            else
            {
                m_logType = IEDiagLogType.XMLRaw;
            }

            if (m_fileName == null)
            {
                m_fPromptForFilename = true;
            }

            return !fError;
        }

        /// <summary>
        /// Returns the argument without its first character when that character is / or -.
        /// Otherwise it returns the argument unchanged, including null, empty, or a lone switch
        /// character.
        /// </summary>
        private string RemoveSwitchCharacter(string arg)
        {
            if (arg == null || arg.Length == 0)
            {
                return arg;
            }

            if ((arg[0] == '/') || (arg[0] == '-'))
            {
                if (arg.Length > 1)
                {
                    return arg.Substring(1);
                }
            }

            return arg;
        }

        /// <summary>
        /// Appends one case-insensitive, unanchored pattern per semicolon-separated name, so "dx"
        /// matches any tool name containing dx. The * becomes .*, and every other character keeps
        /// its regex meaning. Example: "dx;a*d" adds the patterns dx and a.*d. A null argument or
        /// null list throws.
        /// </summary>
        private void ProcessToolsList(string arg, List<Regex> list)
        {
            if (arg == null)
            {
                throw new NullReferenceException("Tool list argument is null.");
            }
            if (list == null)
            {
                throw new NullReferenceException("List of tool names is null.");
            }

            // An empty list adds no patterns, while the caller has already marked the category as
            // specified.
            if (arg == "")
            {
                return;
            }

            // Empty names, as after a trailing semicolon, are dropped; an empty pattern would
            // match every tool.
            string[] toolNames = arg.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            foreach(string toolName in toolNames)
            {
                list.Add(new Regex(toolName.Replace("*", ".*"), RegexOptions.IgnoreCase));
            }

        }
    }
}
