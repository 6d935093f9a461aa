/*
 * Records Win32_Process creation, deletion and modification events through three WMI event
 * watchers that poll every second. Each event becomes a ProcessDetails, is added under a lock to a
 * list that the WMI callback threads share, and raises the matching public event. For events other
 * than deletion, the window title and the mandatory integrity label are also read from the live
 * process through its token. StartCapture must come before StopCapture. Errors are appended to
 * ErrorText instead of being thrown, and a failed start stops any watchers already running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using WMI.Win32;

namespace IEDiagDLL.WMI.Win32
{
    /// <summary>
    /// Watches the WMI process creation, deletion and modification events between StartCapture
    /// and StopCapture, and keeps one ProcessDetails for each. Failures go into ErrorText.
    /// </summary>
    internal class ProcessWatcher
    {
        /// <summary>
        /// One process event; Operation is written as an element name.
        /// </summary>
        internal class ProcessDetails
        {
            /// <summary>
            /// Holds "ProcessCreation", "ProcessDeletion" or "ProcessModification", the operation
            /// string its watcher was started with.
            /// </summary>
            public string Operation;
            public Win32_Process Process;
            /// <summary>
            /// Falls back to EventTime when WMI gives no CreationDate.
            /// </summary>
            public DateTime CreationTime;
            public DateTime EventTime;
            public string WindowTitle = "";
            /// <summary>
            /// Stays null when the process or its token cannot be opened, and for deletion events.
            /// </summary>
            public SecurityIdentifier IntegrityLevel;
        }

        private const int PROCESS_QUERY_INFORMATION = 0x0400;
        private const int TOKEN_QUERY = 0x0008;
        /// <summary>
        /// The TOKEN_INFORMATION_CLASS value that asks GetTokenInformation for the integrity label.
        /// </summary>
        private const int TokenIntegrityLevel = 25;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr ProcessHandle, int DesiredAccess, out IntPtr TokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr TokenHandle, int TokenInformationClass, IntPtr TokenInformation, int TokenInformationLength, out int ReturnLength);

        /// <summary>
        /// Written from WMI callback threads, so any reader must lock on the list itself, as
        /// OnEventArrived does.
        /// </summary>
        internal List<ProcessDetails> m_processDetails = new List<ProcessDetails>();

        private List<ManagementEventWatcher> m_watchers = new List<ManagementEventWatcher>();
        private string m_errorText;

        public event ProcessEventHandler ProcessCreated;
        public event ProcessEventHandler ProcessDeleted;
        public event ProcessEventHandler ProcessModified;

        public string ErrorText
        {
            get { return m_errorText; }
        }

        public void StartCapture()
        {
            try
            {
                StartWatcher("__InstanceCreationEvent", "ProcessCreation");
                StartWatcher("__InstanceDeletionEvent", "ProcessDeletion");
                StartWatcher("__InstanceModificationEvent", "ProcessModification");
            }
            catch (Exception ex)
            {
                // StopCapture disposes the watchers that did start, so a partial start leaves none
                // running.
                m_errorText += "Could not start the process watcher: " + ex.Message + "\n";
                StopCapture();
            }
        }

        public void StopCapture()
        {
            foreach (ManagementEventWatcher watcher in m_watchers)
            {
                try
                {
                    watcher.Stop();
                    watcher.Dispose();
                }
                catch (Exception ex)
                {
                    // A failure on one watcher is recorded, and the loop goes on to stop the rest.
                    m_errorText += "Could not stop the process watcher: " + ex.Message + "\n";
                }
            }
            // Cleared so a later StartCapture begins with no stale watchers. Recorded process
            // details are kept.
            m_watchers.Clear();
        }

        private void StartWatcher(string eventClass, string operation)
        {
            // The one-second WITHIN interval is how often WMI polls Win32_Process for changes.
            WqlEventQuery query = new WqlEventQuery(eventClass, new TimeSpan(0, 0, 1), "TargetInstance ISA 'Win32_Process'");
            ManagementEventWatcher watcher = new ManagementEventWatcher(query);
            // The watcher is added before Start, so if Start throws, StopCapture still finds and
            // disposes it.
            m_watchers.Add(watcher);
            // Each closure captures its own operation string, so every event is tagged by the
            // watcher that received it.
            watcher.EventArrived += delegate(object sender, EventArrivedEventArgs e) { OnEventArrived(e.NewEvent, operation); };
            watcher.Start();
        }

        private void OnEventArrived(ManagementBaseObject newEvent, string operation)
        {
            try
            {
                ManagementBaseObject instance = (ManagementBaseObject)newEvent["TargetInstance"];
                ProcessDetails details = new ProcessDetails();
                details.Operation = operation;
                details.Process = new Win32_Process(instance);
                // TIME_CREATED is a FILETIME held as an unsigned 64-bit value. FromFileTime turns
                // it into local time.
                details.EventTime = DateTime.FromFileTime((long)(ulong)newEvent["TIME_CREATED"]);
                string creationDate = (string)instance["CreationDate"];
                details.CreationTime = (creationDate != null) ? ManagementDateTimeConverter.ToDateTime(creationDate) : details.EventTime;
                // A deleted process can no longer be opened or queried, so only its WMI data is
                // kept.
                if (operation != "ProcessDeletion")
                {
                    ReadRunningProcess((int)details.Process.ProcessId, details);
                }
                lock (m_processDetails)
                {
                    m_processDetails.Add(details);
                }

                // The delegate is copied before the null check, so a handler removed in between
                // cannot leave a null call.
                ProcessEventHandler handler = (operation == "ProcessCreation") ? ProcessCreated : (operation == "ProcessDeletion") ? ProcessDeleted : ProcessModified;
                if (handler != null)
                    handler(details.Process);
            }
            catch (Exception ex)
            {
                m_errorText += "Could not read a process event: " + ex.Message + "\n";
            }
        }

        /// <summary>
        /// Reads the window title and the mandatory integrity label of a process that still runs.
        /// </summary>
        private static void ReadRunningProcess(int processId, ProcessDetails details)
        {
            try
            {
                // GetProcessById throws ArgumentException when no process has that ID.
                details.WindowTitle = Process.GetProcessById(processId).MainWindowTitle ?? "";
            }
            catch (ArgumentException)
            {
                // the process has already exited
            }

            // When the process cannot be opened with query rights, nothing more is read and
            // IntegrityLevel stays null.
            IntPtr hProcess = OpenProcess(PROCESS_QUERY_INFORMATION, false, processId);
            if (hProcess == IntPtr.Zero)
                return;
            IntPtr hToken;
            if (OpenProcessToken(hProcess, TOKEN_QUERY, out hToken))
            {
                int length;
                // The first call passes no buffer only to learn the required length, so its
                // failure is expected and ignored.
                GetTokenInformation(hToken, TokenIntegrityLevel, IntPtr.Zero, 0, out length);
                IntPtr label = Marshal.AllocHGlobal(length);
                // TOKEN_MANDATORY_LABEL begins with the SID pointer of its SID_AND_ATTRIBUTES.
                if (GetTokenInformation(hToken, TokenIntegrityLevel, label, length, out length))
                    details.IntegrityLevel = new SecurityIdentifier(Marshal.ReadIntPtr(label));
                // Freed only after the SecurityIdentifier constructor has copied the SID out of
                // the buffer.
                Marshal.FreeHGlobal(label);
                CloseHandle(hToken);
            }
            // The token handle is closed first, then the process handle that it was opened from.
            CloseHandle(hProcess);
        }
    }
}
