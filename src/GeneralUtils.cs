using System;
using System.Xml;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Security.Principal;
using System.Text;

namespace IEDiagDLL
{
    internal static class GeneralUtils
    {
        internal class OutputFromProcess
        {
            private Process m_process;
            private StringBuilder m_output;
            
            public OutputFromProcess(Process p)
            {
                m_process = p;
                m_output = new StringBuilder();
                // The handler is attached before the process starts, so no line is lost once
                // BeginOutputReadLine is called.
                m_process.OutputDataReceived += OutputReceived;
            }

            public void Start()
            {
                // This must be called only after Process.Start and with standard output
                // redirected, otherwise the Process class throws.
                m_process.BeginOutputReadLine();
            }

            public void Stop()
            {
                // Stop is called once the child has exited and its output has been read to the end,
                // or at the timeout, when lines the child writes later are not captured.
                m_process.CancelOutputRead();
            }

            private void OutputReceived(object sender, DataReceivedEventArgs e)
            {
                // At the end of the stream Data is null, and AppendLine(null) adds just an empty
                // line to the output.
                m_output.AppendLine(e.Data);
            }

            public string Output
            {
                get { return m_output.ToString(); }
            }
        }
        /// <summary>
        /// Returns a string representation of the given object[].
        /// Used instead of assigning to a string[] and using Array.ToString(),
        /// because Array.ToString() doesn't work.
        /// </summary>
        public static string ArrayAsString(Object[] array)
        {
            // A null array gives "", while an empty array gives "{ }", so callers can tell the two
            // apart.
            if (array == null) return "";
            if (array.Length == 0) return "{ }";
            // Elements are joined with their own ToString, so a null element shows as nothing. For
            // example { 1, null, 3 } gives "{ 1, , 3 }".
            string s = "{ " + array[0];
            for (int i = 1; i < array.Length; i++)
            {
                s += ", " + array[i];
            }
            s += " }";
            return s;
        }

        /// <summary>
        /// Returns a string composed of the specified character repeated.
        /// Used in constructing fancy output which is a line with only delineator characters on it.
        /// </summary>
        /// <param name="character">The character to be repeated.</param>
        /// <param name="length">The number of times to repeat the character in the result.</param>
        public static string CharacterLine(char character, int length)
        {
            string s = "";
            // A length of zero or less gives "". Example: ('-', 3) gives "---".
            for (int i = 0; i < length; i++)
            {
                s += character;
            }
            return s;
        }

        /// <summary>
        /// Take text and return it with each line prefixed by the given indent.
        /// </summary>
        /// <param name="indent">The string to put in front of each line.</param>
        /// <param name="text">The text to indent.</param>
        public static string InsertIndent(string indent, string text)
        {
            StringBuilder sb = new StringBuilder();

            using (StringReader sr = new StringReader(text))
            {
                string line = sr.ReadLine();

                while (line != null)
                {
                    sb.AppendLine(indent + line);
                    line = sr.ReadLine();
                }

            }

            // Remove the extraneous line termination from the final line.
            string retVal = sb.ToString();
            // Only the trailing newline added by AppendLine is removed. Empty text gives "", and a
            // trailing newline in the input is not kept.
            int lastLineTermination = retVal.LastIndexOf(Environment.NewLine, StringComparison.OrdinalIgnoreCase);
            if (lastLineTermination < 0) return retVal;

            return retVal.Substring(0, lastLineTermination);
        }

        /// <summary>
        /// Given a path, attempt to open and read this file as a simple text file. If succesful, return
        /// all contents as a string. If not successful, return null.
        /// </summary>
        /// <param name="file">The path of the file to be read.</param>
        /// <returns>A string, composed of all data read from the file.</returns>
        public static string ReadFile(string file)
        {

            // A missing file gives null, not "". Other read failures, such as access denied, still
            // throw.
            if (!File.Exists(file)) return null;

            string result = "";
            using (StreamReader sr = new StreamReader(file))
            {
                result = sr.ReadToEnd();
            }

            return result;
        }

        /// <summary>
        /// Add a node to the given XmlDoc, as a child of the given parent, and with the given name.
        /// If text is supplied, add a text node as a child of the newly created node.
        /// </summary>
        /// <param name="doc">The XmlDocument in which all actions are to take place.</param>
        /// <param name="parent">The parent to which the newly created node is to be added.</param>
        /// <param name="nodeName">The name to give the new node that is created.</param>
        /// <param name="text">Optional. If set, the text to put in a text node that will be a child of the new node. If null,
        /// no text node will be created.</param>
        /// <returns>The newly created XmlElement.</returns>
        public static XmlElement AddNodeAndTextToXml(XmlDocument doc, XmlNode parent, string nodeName, string text)
        {
            // We have to use an element instead of a node to utilize setting attributes;
            XmlElement node = doc.CreateElement(nodeName);

            // Add text content, if given.
            if (text != null)
            {
                // A text node escapes markup, so any string can be stored without breaking the
                // XML.
                XmlText t = doc.CreateTextNode(text);
                node.AppendChild(t);
            }

            // Add the newly created node to the parent node, and return the node.
            parent.AppendChild(node);

            return node;
        }

        /// <summary>
        /// Add a node to the given XmlDoc, as a child of the given parent, and with the given name.
        /// If cdata is supplied, populate the newly created node with a CDataSection created from the cdata string.
        /// </summary>
        /// <param name="doc">The XmlDocument in which all actions are to take place.</param>
        /// <param name="parent">The parent to which the newly created node is to be added.</param>
        /// <param name="nodeName">The name to give the new node that is created.</param>
        /// <param name="cdata">Optional. If set, the text to put in a CDATA section inside the new node. If null,
        /// no content will be created.</param>
        /// <returns>The newly created XmlElement.</returns>
        public static XmlElement AddNodeAndCDataToXml(XmlDocument doc, XmlNode parent, string nodeName, string cdata)
        {
            // We have to use an element instead of a node to utilize setting attributes;
            XmlElement node = doc.CreateElement(nodeName);

            // Add text content, if given.
            if (cdata != null)
            {
                // CreateCDataSection throws ArgumentException for text it cannot hold, and setting
                // InnerText then stores it as escaped text instead.
                try
                {
                    XmlCDataSection cdataSection = doc.CreateCDataSection(cdata);
                    // Setting InnerXml parses the serialized section back, so the new node ends up
                    // holding one CDATA child.
                    node.InnerXml = cdataSection.OuterXml;
                }
                catch (ArgumentException)
                {
                    node.InnerText = cdata;
                }
            }

            // Add the newly created node to the parent node, and return the node.
            parent.AppendChild(node);

            return node;
        }

        /// <summary>
        /// Launch the specified executable with the specified arguments. Return a reference to the process.
        /// Wait for the process to exit for the specified amount of time, or until exited, before continuing.
        /// </summary>
        /// <param name="path">The executable path.</param>
        /// <param name="args">The arguments to pass on the commandline.</param>
        /// <param name="timeout">The timeout value, in milliseconds. A value of -1 represents an infinite length.</param>
        /// <returns>A reference to the process started.</returns>
        public static Process LaunchProcess(string path, string args, int timeout)
        {
            return LaunchProcess(path, args, timeout, true);
        }

        /// <summary>
        /// Launch the specified executable with the specified arguments. Return a reference to the process.
        /// Wait for the process to exit for the specified amount of time, or until exited, before continuing.
        /// </summary>
        /// <param name="path">The executable path.</param>
        /// <param name="args">The arguments to pass on the commandline.</param>
        /// <param name="timeout">The timeout value, in milliseconds. A value of -1 represents an infinite length.</param>
        /// <param name="fWaitForExit">boolean stating whether to wait for it to exit.</param>
        /// <returns>A reference to the process started.</returns>
        public static Process LaunchProcess(string path, string args, int timeout, bool fWaitForExit)
        {
            string output;
            return LaunchProcess(path, args, timeout, out output, fWaitForExit);
        }

        /// <summary>
        /// Launch the specified executable with the specified arguments. Return a reference to the process.
        /// Wait for the process to exit for the specified amount of time, or until exited, before continuing.
        /// </summary>
        /// <param name="path">The executable path.</param>
        /// <param name="args">The arguments to pass on the commandline.</param>
        /// <param name="timeout">The timeout value, in milliseconds. A value of -1 represents an infinite length.</param>
        /// <param name="output">An out parameter that contains the output of the application.</param>
        /// <returns>A reference to the process started.</returns>
        public static Process LaunchProcess(string path, string args, int timeout, out string output)
        {
            return LaunchProcess(path, args, timeout, out output, true);
        }

        /// <summary>
        /// Launch the specified executable with the specified arguments. Return a reference to the process.
        /// Wait for the process to exit for the specified amount of time, or until exited, before continuing.
        /// </summary>
        /// <param name="path">The executable path.</param>
        /// <param name="args">The arguments to pass on the commandline.</param>
        /// <param name="timeout">The timeout value, in milliseconds. A value of -1 represents an infinite length.</param>
        /// <param name="output">An out parameter that contains the output of the application.</param>
        /// <param name="fWaitForExit">boolean stating whether to wait for it to exit.</param>
        /// <returns>A reference to the process started.</returns>
        public static Process LaunchProcess(string path, string args, int timeout, out string output, bool fWaitForExit)
        {
            Process process = new Process();

            process.StartInfo.FileName = path;
            // A null args value becomes an empty command line instead of throwing.
            process.StartInfo.Arguments = (args == null ? "" : args);
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            // Standard input is redirected but never written, so the child sees no console input.
            process.StartInfo.RedirectStandardInput = true;

            // The outputter has to be built before Start so that its OutputDataReceived handler is
            // attached first.
            OutputFromProcess outputter = new OutputFromProcess(process);

            process.Start();
            // The asynchronous read drains the redirected stdout even when fWaitForExit is false,
            // so a child that writes much never blocks on a full pipe; its output then comes back
            // null.
            outputter.Start();
            if (fWaitForExit)
            {
                if (timeout < 0)
                {
                    process.WaitForExit();
                }
                else
                {
                    // Waits with a finite timeout, after which the method returns a process that
                    // may still be running along with the partial output captured so far. Once the
                    // child has exited, the untimed wait lets the asynchronous read finish.
                    if (process.WaitForExit(timeout)) process.WaitForExit();
                }

                outputter.Stop();
                output = outputter.Output;
            }
            else
            {
                output = null;
            }

            return process;
        }

        /// <summary>
        /// Launch the specified executables with the specified arguments. Return a list of references to the processes.
        /// Wait for the processes to exit for the specified amount of time, or until exited, before continuing.
        /// </summary>
        /// <param name="paths">The executable paths.</param>
        /// <param name="args">The arguments to pass on the commandline.</param>
        /// <param name="timeout">The timeout value, in milliseconds.</param>
        /// <returns>A list of references to the processes. </returns>
        public static List<Process> LaunchProcesses(string[] paths, string[] args, int timeout)
        {
            string[] outputs;
            return LaunchProcesses(paths, args, timeout, out outputs);
        }

        /// <summary>
        /// Launch the specified executables with the specified arguments. Return a list of references to the processes.
        /// Wait for the processes to exit for the specified amount of time, or until exited, before continuing.
        /// </summary>
        /// <param name="paths">The executable paths.</param>
        /// <param name="args">The arguments to pass on the commandline.</param>
        /// <param name="timeout">The timeout value, in milliseconds.</param>
        /// <param name="outputs">An out parameter containing the output of each process.</param>
        /// <returns>A list of references to the processes. </returns>
        public static List<Process> LaunchProcesses(string[] paths, string[] args, int timeout, out string[] outputs)
        {
            // A null args array throws a NullReferenceException here, even though the per-item
            // check below treats a null args as allowed.
            if (paths.Length != args.Length)
            {
                throw new ArgumentException("paths and args must be the same length.");
            }
            List<Process> processes = new List<Process>();
            List<OutputFromProcess> outputters = new List<OutputFromProcess>();

            for (int i = 0; i < paths.Length; i++)
            {
                Process p = new Process();
                p.StartInfo.FileName = paths[i];
                p.StartInfo.Arguments = (args == null || args[i] == null ? "" : args[i]);
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardInput = true;

                // Collect the processes we create.
                processes.Add(p);
                // Collect the object that will listen for output from the process.
                outputters.Add(new OutputFromProcess(p));
            }

            // All processes are started before any reading begins, so they run side by side.
            foreach (Process p in processes)
            {
                p.Start();
            }

            foreach (OutputFromProcess o in outputters)
            {
                o.Start();
            }

            if (timeout < 0)
            {
                foreach (Process p in processes)
                {
                    p.WaitForExit();
                }
            }
            else
            {
                // Wait for the timeout period on each process to exit.
                // Note, each process may terminate sooner than the wait times specified.
                foreach (Process p in processes)
                {
                    // The waits run one after another, so the total delay can be up to timeout
                    // times the number of processes. For example, 3 processes with a 5000 ms
                    // timeout can take up to 15 s.
                    if (p.WaitForExit(timeout)) p.WaitForExit();
                }
            }

            foreach (OutputFromProcess o in outputters)
            {
                o.Stop();
            }

            // Populate the output array
            outputs = new string[processes.Count];
            for (int i = 0; i < outputs.Length; i++)
            {
                // Outputs line up by index with paths, because processes and outputters were added
                // in the same order.
                outputs[i] = outputters[i].Output;
            }

            return processes;
        }

        /// <summary>
        /// Build a string representing the currently logged on user, with the domain if specified.
        /// </summary>
        /// <param name="fIncludeDomain">Whether or not to include the domain of the user in the result.</param>
        public static string GetCurrentlyLoggedOnUserName(bool fIncludeDomain)
        {
            String result = WindowsIdentity.GetCurrent().Name;

            if (!fIncludeDomain)
            {
                string[] tokens = result.Split("\\".ToCharArray(), 2);
                result = tokens[tokens.Length - 1];
            }

            return result;
        }
    }
}
