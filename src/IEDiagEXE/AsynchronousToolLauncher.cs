using System;
using System.Collections.Generic;
using System.Threading;
using IEDiagDLL;

namespace IEDiagEXE
{
    /// <summary>
    /// Runs queued tools one at a time on a single background thread, in queue order, and raises
    /// events around each tool and when the queue drains. The events are raised on that background
    /// thread, not the caller's thread.
    /// </summary>
    class AsynchronousToolLauncher
    {
        #region Events

        /// <summary>
        /// The event arguments for the ToolStarted event.
        /// </summary>
        public class ToolStartedEventArgs : EventArgs
        {
            internal IEToolDetails m_tool;
            /// <summary>
            /// Returns the tool that has just started running.
            /// </summary>
            internal IEToolDetails Tool
            {
                get { return m_tool; }
            }
            /// <summary>
            /// Constructor.
            /// </summary>
            internal ToolStartedEventArgs(IEToolDetails tool)
            {
                m_tool = tool;
            }
        }
        /// <summary>
        /// This event is fired every time a tool (including its helpers) begins to launch.
        /// </summary>
        public event EventHandler<ToolStartedEventArgs> ToolStarted;

        /// <summary>
        /// The event arguments for the ToolEnded event.
        /// </summary>
        public class ToolEndedEventArgs : EventArgs
        {
            internal IEToolDetails m_tool;
            private bool m_success;
            /// <summary>
            /// Returns the tool that has just finished running.
            /// </summary>
            internal IEToolDetails Tool
            {
                get { return m_tool; }
            }
            /// <summary>
            /// Returns true if the tool completed successfully; otherwise false.
            /// See IEDiagEngine.RunIEDiagTool for more information on what determines the success of a tool.
            /// </summary>
            internal bool Success
            {
                get { return m_success; }
            }
            /// <summary>
            /// Constructor.
            /// </summary>
            internal ToolEndedEventArgs(IEToolDetails tool, bool success)
            {
                m_tool = tool;
                m_success = success;
            }
        }
        /// <summary>
        /// This event is fired every time a tool (including its helpers) finishes running.
        /// </summary>
        public event EventHandler<ToolEndedEventArgs> ToolEnded;

        /// <summary>
        /// This event is fired every time all tools in the tools queue are finished running.
        /// Note: the asynchronous tool launcher only concerns itself with the tools it has been given; it
        /// is possible that other tools managed or executed by IEDiagEngine are concurrently run.
        /// </summary>
        public event EventHandler<EventArgs> AllEnded;
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor. It creates and starts a thread that monitors the tool queue.
        /// </summary>
        internal AsynchronousToolLauncher(IEDiagEngine engine)
        {
            m_engine = engine;
            // The thread is marked as a background thread below, so it does not keep the process
            // alive on exit. Nothing clears m_active, so the loop runs for the life of the
            // process.
            m_toolsThread = new Thread(new ThreadStart(RunToolsAndCaptureSuccess));
            m_resetEvent = new AutoResetEvent(false);
            m_active = true;
            m_toolsThread.IsBackground = true;
            m_toolsThread.Start();
        }
        #endregion

        #region Methods
        /// <summary>
        /// Adds the specified tools to the tool queue. Tools are started when they are at the
        /// front of the queue.
        /// </summary>
        /// <param name="tools">The tools to run. This enumerable object will enqueue the tools in the order of their
        /// retrieval.</param>
        internal void LaunchTools(IEnumerable<IEToolDetails> tools)
        {
            lock (this)
            {
                // A null queue means the worker is idle. A new queue is created and the worker is
                // woken. Otherwise tools are appended to the queue already being drained, and no
                // extra signal is sent.
                if (m_toolsRunning == null)
                {
                    m_toolsRunning = new Queue<IEToolDetails>(tools);
                    // This is an AutoResetEvent, so one Set wakes exactly one wait. The worker is
                    // woken only on the idle-to-busy transition.
                    m_resetEvent.Set();
                }
                else
                {
                    foreach (IEToolDetails tool in tools)
                    {
                        m_toolsRunning.Enqueue(tool);
                    }
                }
            }
        }

        /// <summary>
        /// This method is the monitoring thread's start function. For every tool in the tool queue,
        /// it launches the tool with IEDiagEngine.RunIEDiagTool, and waits until it is finished to
        /// launch the next tool.
        /// </summary>
        private void RunToolsAndCaptureSuccess()
        {
            // The worker blocks on the event until LaunchTools supplies a queue. A spurious wake
            // with a null queue just loops back to waiting.
            while (m_active)
            {
                m_resetEvent.WaitOne();
                if (m_toolsRunning != null)
                {
                    while (m_toolsRunning.Count > 0)
                    {
                        // Dequeue takes the same lock LaunchTools enqueues under.
                        IEToolDetails tool;
                        lock (this)
                        {
                            tool = m_toolsRunning.Dequeue();
                        }
                        if (ToolStarted != null)
                        {
                            ToolStarted(this, new ToolStartedEventArgs(tool));
                        }
                        bool success = m_engine.RunIEDiagTool(tool);
                        if (ToolEnded != null)
                        {
                            ToolEnded(this, new ToolEndedEventArgs(tool, success));
                        }
                    }
                    // The queue is cleared and AllEnded is raised under the same lock LaunchTools
                    // takes. A LaunchTools call made during AllEnded handlers waits, and then
                    // starts a fresh queue and signals. Tools appended after the loop above saw
                    // an empty queue are not dropped: the worker signals itself and runs them.
                    lock (this)
                    {
                        if (m_toolsRunning.Count > 0)
                        {
                            m_resetEvent.Set();
                            continue;
                        }
                        m_toolsRunning = null;
                        if (AllEnded != null)
                        {
                            AllEnded(this, new EventArgs());
                        }
                    }
                }
            }
        }
        #endregion

        #region Internal Fields
        /// <summary>
        /// The IEDiagEngine to use to run the tools.
        /// </summary>
        internal IEDiagEngine m_engine;
        #endregion

        #region Private Fields
        /// <summary>
        /// The thread that monitors the tool queue and runs the tools.
        /// </summary>
        private Thread m_toolsThread;
        /// <summary>
        /// Indicates that m_toolsThread is active.
        /// </summary>
        private bool m_active;
        /// <summary>
        /// An event synchronization object that is triggered every time the tool queue is added to
        /// after being empty.
        /// </summary>
        private AutoResetEvent m_resetEvent;
        /// <summary>
        /// A collection of IEToolDetails that are waiting to be launched, or are currently being launched.
        /// If null, there are no tools running.
        /// </summary>
        internal Queue<IEToolDetails> m_toolsRunning;
        #endregion
    }
}
