/*
 * Wraps one path and, on request, collects its file-system facts and version-resource fields into
 * a string-to-string dictionary. GetFileVersionInfo empties the dictionary and returns false if
 * the file is missing. Otherwise it adds length, timestamps, attribute flags, the non-null version
 * strings, numeric version parts and boolean flags, then returns true. The two-argument
 * constructor can run it and store the result in FileFound; otherwise the caller must run it and
 * set FileFound, because the method never assigns that field.
 */
using System;
using System.IO;
using System.Globalization;
using System.Collections.Generic;
using System.Diagnostics;

namespace IEDiagDLL
{
    /// <summary>
    /// Class to hold details about a file.
    /// </summary>
    internal class FileDetails
    {
        /// <summary>
        /// Stored exactly as passed, with no validation or normalization, so a relative path is
        /// resolved by File.Exists and FileInfo against the current directory.
        /// </summary>
        private string m_strFileNameWithPath;
        /// <summary>
        /// Only the two-argument constructor or the FileFound setter change this; a direct call to
        /// GetFileVersionInfo leaves it unchanged even if its result differs.
        /// </summary>
        private bool m_fFileFound;
        /// <summary>
        /// Keys are fixed names, and every entry goes in through Add, which throws on a duplicate
        /// key.
        /// </summary>
        private Dictionary<string, string> m_FileInfoNVPairs;

        /// <summary>
        /// Full file name. In path\\filename format.
        /// </summary>
        public string FileNameFullPath { get { return m_strFileNameWithPath; } }
        /// <summary>
        /// True, if version information of the given file could be obtained.
        /// </summary>
        public bool FileFound
        {
            get { return m_fFileFound; }
            set { m_fFileFound = value; }
        }

        /// <summary>
        /// Returns the live dictionary itself, so a later GetFileVersionInfo call clears and
        /// refills what callers already hold.
        /// </summary>
        public Dictionary<string, string> FileInfoNVPairs
        {
            get { return m_FileInfoNVPairs; }
        }

        /// <summary>
        /// Construct.
        /// </summary>
        /// <param name="strFileNameFullPath">String containing the full filename = path\\filename.</param>
        public FileDetails(string strFileNameFullPath)
        {
            m_strFileNameWithPath = strFileNameFullPath;
            m_fFileFound = false;
            m_FileInfoNVPairs = new Dictionary<string, string>();
        }

        /// <summary>
        /// Construct.
        /// If fGetFileInfo is true then get the file version information.
        /// </summary>
        /// <param name="strFileNameFullPath">String containing the full filename = path\\filename.</param>
        /// <param name="fGetFileInfo">If True (and if the file exists) then get the file version information.</param>
        public FileDetails(string strFileNameFullPath, bool fGetFileInfo)
        {
            m_strFileNameWithPath = strFileNameFullPath;
            m_FileInfoNVPairs = new Dictionary<string, string>();

            // When false, m_fFileFound keeps its default of false and the dictionary stays empty
            // until GetFileVersionInfo is called.
            if (fGetFileInfo)
            {
                // For a missing path this stores false and leaves the dictionary empty; for an
                // existing file it stores true with the dictionary filled.
                m_fFileFound = GetFileVersionInfo();
            }
        }

        /// <summary>
        /// Return a string containing the file attributes set on the given file.
        /// </summary>
        /// <param name="fInfo">FileInfo. The file attribute information is taken from this object.</param>
        /// <returns>String containing the file attributes, delimited by semi-colons.</returns>
        private string GetFileAttributeString(FileInfo fInfo)
        {
            // Flag names are appended in the fixed order of the checks below, each followed by a
            // semicolon; a file with ReadOnly and Archive set yields "Archive;ReadOnly;" and then
            // "Archive;ReadOnly" after trimming.
            string strFileAttributes = "";

            if ((fInfo.Attributes & FileAttributes.Archive) == FileAttributes.Archive)
            {
                strFileAttributes += "Archive;";
            }

            if ((fInfo.Attributes & FileAttributes.Compressed) == FileAttributes.Compressed)
            {
                strFileAttributes += "Compressed;";
            }

            if ((fInfo.Attributes & FileAttributes.Device) == FileAttributes.Device)
            {
                strFileAttributes += "Device;";
            }

            if ((fInfo.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                strFileAttributes += "Directory;";
            }

            if ((fInfo.Attributes & FileAttributes.Encrypted) == FileAttributes.Encrypted)
            {
                strFileAttributes += "Encrypted;";
            }

            if ((fInfo.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
            {
                strFileAttributes += "Hidden;";
            }

            if ((fInfo.Attributes & FileAttributes.Normal) == FileAttributes.Normal)
            {
                strFileAttributes += "Normal;";
            }

            if ((fInfo.Attributes & FileAttributes.NotContentIndexed) == FileAttributes.NotContentIndexed)
            {
                strFileAttributes += "NotContentIndexed;";
            }

            if ((fInfo.Attributes & FileAttributes.Offline) == FileAttributes.Offline)
            {
                strFileAttributes += "Offline;";
            }

            if ((fInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                strFileAttributes += "ReadOnly;";
            }

            if ((fInfo.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
            {
                strFileAttributes += "ReparsePoint;";
            }

            if ((fInfo.Attributes & FileAttributes.SparseFile) == FileAttributes.SparseFile)
            {
                strFileAttributes += "SparseFile;";
            }

            if ((fInfo.Attributes & FileAttributes.System) == FileAttributes.System)
            {
                strFileAttributes += "System;";
            }

            if ((fInfo.Attributes & FileAttributes.Temporary) == FileAttributes.Temporary)
            {
                strFileAttributes += "Temporary;";
            }

            // When none of the tested flags is set the string stays empty, this check fails and
            // the empty string is returned.
            if (strFileAttributes.EndsWith(";", StringComparison.OrdinalIgnoreCase))
            {
                strFileAttributes = strFileAttributes.TrimEnd(';');
            }

            return strFileAttributes;
        }

        /// <summary>
        /// Get version information on the given file.
        /// </summary>
        /// <returns>True if the file exists, otherwise False.</returns>
        public bool GetFileVersionInfo()
        {

            // Clearing first lets the method run more than once on the same object without Add
            // throwing on keys from the earlier run.
            if (m_FileInfoNVPairs.Count > 0)
            {
                m_FileInfoNVPairs.Clear();
            }

            // If the file doesn't exist then return False.
            if (File.Exists(m_strFileNameWithPath) == false)
            {
                // The dictionary was already cleared, so a file that has disappeared since an
                // earlier call leaves no stale values behind.
                return false;
            }

            FileInfo fInfo = new FileInfo(m_strFileNameWithPath);

            if (fInfo != null)
            {
                // Invariant culture keeps the length as plain digits, independent of the machine's
                // number format.
                m_FileInfoNVPairs.Add("FileLength", fInfo.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // Times are local and use the current culture's short date and long time patterns,
                // so the same file gives different text on machines with other regional settings.
                m_FileInfoNVPairs.Add("CreationTime", fInfo.CreationTime.ToShortDateString() + " " + fInfo.CreationTime.ToLongTimeString());
                m_FileInfoNVPairs.Add("LastAccessTime", fInfo.LastAccessTime.ToShortDateString() + " " + fInfo.LastAccessTime.ToLongTimeString());
                m_FileInfoNVPairs.Add("LastWriteTime", fInfo.LastWriteTime.ToShortDateString() + " " + fInfo.LastWriteTime.ToLongTimeString());

                // Add the file attributes.
                m_FileInfoNVPairs.Add("Attributes", GetFileAttributeString(fInfo));

            }
            // String fields from here on are added only when non-null, so the key set varies from
            // file to file; the numeric and boolean fields further down are always added.
            FileVersionInfo fvInfo = FileVersionInfo.GetVersionInfo(m_strFileNameWithPath);

            if (fvInfo.FileName != null)
            {
                m_FileInfoNVPairs.Add("FileName", fvInfo.FileName);
            }

            if (fvInfo.InternalName != null)
            {
                m_FileInfoNVPairs.Add("InternalName", fvInfo.InternalName);
            }

            if (fvInfo.FileDescription != null)
            {
                m_FileInfoNVPairs.Add("FileDescription", fvInfo.FileDescription);
            }

            if (fvInfo.Comments != null)
            {
                m_FileInfoNVPairs.Add("Comments", fvInfo.Comments);
            }

            if (fvInfo.CompanyName != null)
            {
                m_FileInfoNVPairs.Add("CompanyName", fvInfo.CompanyName);
            }

            if (fvInfo.Language != null)
            {
                m_FileInfoNVPairs.Add("Language", fvInfo.Language);
            }

            // Any SystemException from these three properties is swallowed, and entries added
            // before the throw stay: if ProductName throws, LegalCopyright is kept and
            // LegalTrademarks is skipped.
            try
            {
                if (fvInfo.LegalCopyright != null)
                {
                    m_FileInfoNVPairs.Add("LegalCopyright", fvInfo.LegalCopyright);
                }

                if (fvInfo.ProductName != null)
                {
                    m_FileInfoNVPairs.Add("ProductName", fvInfo.ProductName);
                }

                if (fvInfo.LegalTrademarks != null)
                {
                    m_FileInfoNVPairs.Add("LegalTrademarks", fvInfo.LegalTrademarks);
                }
            }
            catch (System.SystemException)
            {
            }


            if (fvInfo.OriginalFilename != null)
            {
                m_FileInfoNVPairs.Add("OriginalFilename", fvInfo.OriginalFilename);
            }

            if (fvInfo.FileVersion != null)
            {
                m_FileInfoNVPairs.Add("FileVersion", fvInfo.FileVersion);
            }

            if (fvInfo.ProductVersion != null)
            {
                m_FileInfoNVPairs.Add("ProductVersion", fvInfo.ProductVersion);
            }

            // SpecialBuild and PrivateBuild text is recorded only when the matching flag is set
            // and the string is non-null.
            if (fvInfo.IsSpecialBuild == true && fvInfo.SpecialBuild != null)
            {
                m_FileInfoNVPairs.Add("SpecialBuild", fvInfo.SpecialBuild);
            }

            if (fvInfo.IsPrivateBuild == true && fvInfo.PrivateBuild != null)
            {
                m_FileInfoNVPairs.Add("PrivateBuild", fvInfo.PrivateBuild);
            }

            // Version Information

            m_FileInfoNVPairs.Add("FileMajorPart", fvInfo.FileMajorPart.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Each part is stored as its own invariant-culture string; a file version of
            // 11.0.9600.17843 gives FileMajorPart "11", FileMinorPart "0", FileBuildPart "9600"
            // and FilePrivatePart "17843".
            m_FileInfoNVPairs.Add("FileMinorPart", fvInfo.FileMinorPart.ToString(System.Globalization.CultureInfo.InvariantCulture));
            m_FileInfoNVPairs.Add("FileBuildPart", fvInfo.FileBuildPart.ToString(System.Globalization.CultureInfo.InvariantCulture));
            m_FileInfoNVPairs.Add("FilePrivatePart", fvInfo.FilePrivatePart.ToString(System.Globalization.CultureInfo.InvariantCulture));


            // Boolean Values

            m_FileInfoNVPairs.Add("IsDebug", fvInfo.IsDebug.ToString());
            // bool.ToString produces "True" or "False", so these values are capitalised that way.
            m_FileInfoNVPairs.Add("IsPatched", fvInfo.IsPatched.ToString());
            m_FileInfoNVPairs.Add("IsPreRelease", fvInfo.IsPreRelease.ToString());

            // Product version information.
            m_FileInfoNVPairs.Add("ProductMajorPart", fvInfo.ProductMajorPart.ToString(System.Globalization.CultureInfo.InvariantCulture));
            m_FileInfoNVPairs.Add("ProductMinorPart", fvInfo.ProductMinorPart.ToString(System.Globalization.CultureInfo.InvariantCulture));
            m_FileInfoNVPairs.Add("ProductBuildPart", fvInfo.ProductBuildPart.ToString(System.Globalization.CultureInfo.InvariantCulture));
            m_FileInfoNVPairs.Add("ProductPrivatePart", fvInfo.ProductPrivatePart.ToString(System.Globalization.CultureInfo.InvariantCulture));

            // Returns true whenever the file existed, even if it carries no version resource and
            // only the always-added entries are present.
            return true;
        }

    }
}
