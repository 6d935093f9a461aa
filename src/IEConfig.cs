/*
 * Gathers facts about the machine once, in the constructor: the OS version, whether the processor
 * environment reports 64 bits, an OS SKU code derived from the version number and the registry
 * product type, and the location and file version of iexplore.exe. The architecture must be known
 * before GetOSSKU runs, because version 5.2 is split on it. Everything is then exposed through
 * read-only properties, and nothing is refreshed after construction.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;

namespace IEDiagDLL
{
    internal class IEConfig
    {
        /// <summary>
        /// SKU codes returned by OSSKU. GetOSSKU never produces SKU_UNKNOWN: any version it does
        /// not match is reported as SKU_WINDOWS7.
        /// </summary>
        public const int SKU_UNKNOWN = 0;
        public const int SKU_WINDOWS2K = 1;
        public const int SKU_WINDOWSXP = 2;
        public const int SKU_WINDOWSXP64 = 3;
        public const int SKU_WINDOWSSERVER2K3 = 4;
        public const int SKU_WINDOWSSERVER2K3R2 = 5;
        public const int SKU_WINDOWSVISTA = 6;
        public const int SKU_WINDOWSSERVER2K8 = 7;
        public const int SKU_WINDOWS7 = 8;
        public const int SKU_WINDOWSSERVER2K8R2 = 9;

        /// <summary>
        /// Index passed to GetSystemMetrics: a nonzero result marks Server 2003 R2, and zero marks
        /// plain Server 2003.
        /// </summary>
        public const int SM_SERVERR2 = 89;

        [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
        public static extern int GetSystemMetrics(int nIndex);

        /// <summary>
        /// Empty string, not null, when iexplore.exe is missing under %ProgramFiles%; VersionInfo
        /// is then null.
        /// </summary>
        private string m_iePath;
        /// <summary>
        /// Holds the %ProgramFiles(x86)% copy of iexplore.exe and is set only on 64-bit. It stays
        /// an empty string, with a null Version64Info, when that copy is absent.
        /// </summary>
        private string m_ie64Path;

        private FileVersionInfo m_ieInfo;
        private FileVersionInfo m_ie64Info;
        private OperatingSystem m_osInfo;
        private int m_ArchitectureBits;
        private int m_OSSKU;

        public string Path
        {
            get { return m_iePath; }
        }

        public string Path64
        {
            get { return m_ie64Path; }
        }

        public FileVersionInfo VersionInfo
        {
            get { return m_ieInfo; }
        }

        public FileVersionInfo Version64Info
        {
            get { return m_ie64Info; }
        }

        public OperatingSystem OsInfo
        {
            get { return m_osInfo; }
        }

        public int ArchitectureBitness
        {
            get { return m_ArchitectureBits; }
        }

        public int OSSKU
        {
            get { return m_OSSKU; }
        }

        internal IEConfig()
        {
            m_osInfo = System.Environment.OSVersion;

            try
            {
                String strEnvStr = System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
                // Any value containing "64" counts as 64-bit: "AMD64" gives 64 and "x86" gives 32.
                // The value is the one in this process's environment.
                if (strEnvStr.Contains("64")) //currently AMD64 or IA64
                    m_ArchitectureBits = 64;
                else
                    m_ArchitectureBits = 32;
            }
            catch (ArgumentNullException)
            {
                m_ArchitectureBits = 32;
            }

            m_OSSKU = GetOSSKU();

            //Get the path to iexplore.exe
            string strIEPath = @"%ProgramFiles%\Internet Explorer\iexplore.exe";
            String strEnvIEPath = Environment.ExpandEnvironmentVariables(strIEPath);

            if (File.Exists(strEnvIEPath))
            {
                m_iePath = strEnvIEPath;
                m_ieInfo = FileVersionInfo.GetVersionInfo(strEnvIEPath);
            }
            else
            {
                m_iePath = "";
                m_ieInfo = null;
            }

            m_ie64Path = "";
            m_ie64Info = null;

            // Only a 64-bit result looks for the second copy; on 32-bit both 64 fields keep the
            // empty string and null set just above.
            if (m_ArchitectureBits == 64)
            {
                //Get the path to iexplore.exe:
                String strIEPath64 = @"%ProgramFiles(x86)%\Internet Explorer\iexplore.exe";
                String strEnvIEPath64 = Environment.ExpandEnvironmentVariables(strIEPath64);

                if (File.Exists(strEnvIEPath64))
                {
                    m_ie64Path = strEnvIEPath64;
                    m_ie64Info = System.Diagnostics.FileVersionInfo.GetVersionInfo(strEnvIEPath64);
                }
            }
        }

        /// <summary>
        /// Returns the TEMP variable unchanged, or null when it is not set. SaveXml builds its
        /// temporary file path from this.
        /// </summary>
        public String GetTempDirectory()
        {
            String strTempDirectory;

            //Get the temp directory which is basically the %temp% environment variable
            strTempDirectory = Environment.GetEnvironmentVariable("TEMP");

            return strTempDirectory;

        }

        /// <summary>
        /// Maps major.minor to a SKU. For example, 6.1 on a workstation gives SKU_WINDOWS7 and on a
        /// server gives SKU_WINDOWSSERVER2K8R2, while 5.2 on a 64-bit workstation gives
        /// SKU_WINDOWSXP64. Versions it does not list, such as 5.3, 6.2 or 10.0, keep the starting
        /// value SKU_WINDOWS7.
        /// </summary>
        int GetOSSKU()
        {
            int nSKU = SKU_WINDOWS7;
            switch (m_osInfo.Version.Major)
            {
                case 5:
                    if (m_osInfo.Version.Minor == 0)
                    {
                        nSKU = SKU_WINDOWS2K;
                    }
                    else if (m_osInfo.Version.Minor == 1)
                    {
                        nSKU = SKU_WINDOWSXP;
                    }
                    else if (m_osInfo.Version.Minor == 2)
                    {
                        // Version 5.2 on a 64-bit processor is 64-bit XP when it is a workstation;
                        // servers go on to the R2 check.
                        if (!IsServer() && m_ArchitectureBits == 64)
                        {
                            nSKU = SKU_WINDOWSXP64;
                        }
                        else if (GetSystemMetrics(SM_SERVERR2) == 0)
                        {
                            nSKU = SKU_WINDOWSSERVER2K3;
                        }
                        else
                        {
                            nSKU = SKU_WINDOWSSERVER2K3R2;
                        }
                    }
                    break;

                case 6:
                    if (m_osInfo.Version.Minor == 0)
                    {
                        // Environment.OSVersion reports Win32NT on every NT system, so the product
                        // type tells the server SKUs apart.
                        if (!IsServer())
                        {
                            nSKU = SKU_WINDOWSVISTA;
                        }
                        else
                        {
                            nSKU = SKU_WINDOWSSERVER2K8;
                        }
                    }
                    else if (m_osInfo.Version.Minor == 1)
                    {
                        if (!IsServer())
                        {
                            nSKU = SKU_WINDOWS7;
                        }
                        else
                        {
                            nSKU = SKU_WINDOWSSERVER2K8R2;
                        }
                    }
                    break;

                default:
                    nSKU = SKU_WINDOWS7;
                    break;

            }

            return nSKU;
        }

        /// <summary>
        /// True on a server edition: the product type Windows records is other than "WinNT", the
        /// workstation one. A machine that records none counts as a workstation.
        /// </summary>
        static bool IsServer()
        {
            // The comparison ignores case, so "winnt" also counts as a workstation; any other
            // value, such as "ServerNT", makes the result true.
            string productType = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\ProductOptions", "ProductType", null) as string;
            return productType != null && !productType.Equals("WinNT", StringComparison.OrdinalIgnoreCase);
        }
    }
}
