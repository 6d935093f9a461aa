using System;
using System.Runtime.InteropServices;

namespace IEDiagDLL
{
    /// <summary>
    /// Wraps the dial-up (RAS) phonebook API and the per-user autodial setting for the diagnostics
    /// report.
    /// </summary>
    class RASInfo
    {
        private const Int32 RAS_MaxDeviceType = 16;
        private const Int32 MAX_PATH = 260;
        private const Int32 RAS_MaxEntryName = 256;
        private const Int32 RAS_MaxDeviceName = 128;
        private const UInt32 ERROR_BUFFER_TOO_SMALL = 603;

        /// <summary>
        /// Layout must match the native RASCONN exactly; dwSize has to be set to the marshalled
        /// size of this struct before any call that fills it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct RASCONN
        {
            public Int32 dwSize;
            public IntPtr hrasconn;
            /// <summary>
            /// Fixed-length inline buffers sized as the native maximum plus one for the terminating
            /// null.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxEntryName + 1)]
            public string          szEntryName;       // entry name
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceType + 1)]
            public string          szDeviceType;      // device type of connection
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceName + 1)]
            public string          szDeviceName;      // device name of connection
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
            public string          szPhonebook;       // full path/filename of pbk
            public Int32           dwSubEntry;        // subentry index connected
        }
        /// <summary>
        /// The native call reads dwSize to decide which struct version the caller passes, so it
        /// must equal Marshal.SizeOf of this struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct RASENTRYNAME
        {
            public Int32 dwSize;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxEntryName + 1)]
            public string szEntryName;
            public Int32 dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH + 1)]
            public string          szPhonebook;
        }
        [DllImport("RASAPI32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern Int32 RasEnumConnections ([In, Out] RASCONN[]  lprasconn,  // buffer to receive connections data
                    ref Int32        lpcb,          // size in bytes of buffer
                    ref Int32        lpcConnections // number of connections returned
                    );

        /// <summary>
        /// With lpszPhonebook null, the entries come from the system phonebook.
        /// </summary>
        [DllImport("rasapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern UInt32 RasEnumEntries (IntPtr  reserved,           // reserved, must be NULL
            IntPtr            lpszPhonebook,      // pointer to full path and filename of phone-book file
            [In, Out] RASENTRYNAME[]     lprasentryname,     // buffer to receive RAS entry names
            ref Int32         lpcb,               // size, in bytes, of the lprasentryname buffer
            ref Int32         lpcEntries          // number of entries written to the lprasentryname buffer
            );

        [DllImport("wininet.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public extern static bool InternetGetConnectedState(out int dwOptions, int dwReserved);

        public static string AutoDialState
        {
            get
            {
                // Both values default to -1 when missing or unparsable, so a missing value ends up
                // in the "Unknown" branch instead of matching a known mode.
                int iEnableAutoDial = Utilities.GetRegistryInt(
                    Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true),
                        "EnableAutodial", -1);
                int iNoNetAutoDial = Utilities.GetRegistryInt(
                    Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true),
                        "NoNetAutodial", -1);
                
                // Only three combinations map to a known mode; any other pair, such as 0 and 1 or
                // a missing value, is reported with its raw numbers.
                if ((iEnableAutoDial == 1) && (iNoNetAutoDial == 1))
                    return "Dial whenever a connection is not present.";
                else if ((iEnableAutoDial == 1) && (iNoNetAutoDial == 0))
                    return "Always dial my default connection.";
                else if ((iEnableAutoDial == 0) && (iNoNetAutoDial == 0))
                    return "Never dial a connection.";
                else
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "Unknown Autodial Configuration.  EnableAutoDial: {0} NoNetAutoDial: {1}.", iEnableAutoDial, iNoNetAutoDial);


            }
        }

        /// <summary>
        /// Returns the names of the dial-up entries, or null on any API failure or when there are
        /// none; callers must handle null rather than an empty array.
        /// </summary>
        public static string[] GetConnectionNames()
        {
            // The first call passes a one-element buffer, which is enough to learn the entry
            // count; when more entries exist it returns ERROR_BUFFER_TOO_SMALL.
            Int32 dwCB = Marshal.SizeOf(typeof(RASENTRYNAME));
            Int32 cEntries = 0;

            RASENTRYNAME[] rasentryname = new RASENTRYNAME[1];
            rasentryname[0].dwSize = Marshal.SizeOf(typeof(RASENTRYNAME)); ;

            UInt32 dwRet = RasEnumEntries(IntPtr.Zero, IntPtr.Zero, rasentryname, ref dwCB, ref cEntries);            

            // A too-small buffer is expected with two or more entries; the resize below handles it.
            if (dwRet != 0 && dwRet != ERROR_BUFFER_TOO_SMALL)
                return null;

            // No entries gives null, not an empty array.
            if (cEntries == 0)
                return null;

            string[] connectionNames = new string[cEntries];

            // The buffer is reallocated to exactly cEntries, and each element needs its own dwSize
            // set before the second call.
            rasentryname = new RASENTRYNAME[cEntries];

            // Set up the RASENTRYNAME table
            for (Int32 i = 0; i < cEntries; ++i)                                       
                rasentryname[i].dwSize = Marshal.SizeOf(typeof(RASENTRYNAME));

            // Enumerate RAS Entries
            dwRet = RasEnumEntries(IntPtr.Zero, IntPtr.Zero, rasentryname, ref dwCB, ref cEntries);

            // dwCB keeps the byte count the first call wrote back, so the second call relies on
            // that size covering the new array.
            if (dwRet != 0)
                return null;

            // cEntries now holds the count from the second call, and connectionNames was sized
            // from the first count.
            for (Int32 i = 0; i < cEntries; ++i)
                connectionNames[i] = rasentryname[i].szEntryName;

            return connectionNames;
        }
    }
}
