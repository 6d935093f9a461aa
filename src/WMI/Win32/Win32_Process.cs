/*
 * Exposes a few Win32_Process properties of one WMI instance by reading the wrapped object each
 * time a property is accessed. A missing string property comes back as null. A missing ID converts
 * to 0, because Convert.ToUInt32 returns 0 for null.
 */
using System;
using System.Management;

namespace WMI.Win32
{
    /// <summary>
    /// Typed wrapper of the WMI class Win32_Process, reading the properties of one instance.
    /// </summary>
    public class Win32_Process
    {
        private ManagementBaseObject m_instance;

        public Win32_Process(ManagementBaseObject instance)
        {
            m_instance = instance;
        }

        public string Name
        {
            get { return (string)m_instance["Name"]; }
        }

        public string CommandLine
        {
            get { return (string)m_instance["CommandLine"]; }
        }

        public string ExecutablePath
        {
            get { return (string)m_instance["ExecutablePath"]; }
        }

        public UInt32 ProcessId
        {
            // WMI may deliver this as a boxed UInt32 or another numeric type; Convert copes with
            // either.
            get { return Convert.ToUInt32(m_instance["ProcessId"]); }
        }

        public UInt32 ParentProcessId
        {
            get { return Convert.ToUInt32(m_instance["ParentProcessId"]); }
        }
    }
}
