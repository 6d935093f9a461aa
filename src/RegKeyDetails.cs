/*
 * Splits a full registry path such as "HKEY_CURRENT_USER\Software\Foo" into a root hive, the path
 * below that hive and its last segment, then opens that key for reading or for writing. The
 * constructor rejects any path whose hive prefix it does not recognise.
 */
using System;
using Microsoft.Win32;

namespace IEDiagDLL
{
    internal class RegKeyDetails
    {
        public RegistryKey RegKeyRoot
        {
            get { return m_regKeyRoot; }
        }

        public string FullRegKeyName
        {
            get { return m_strFullRegKeyName; }
        }

        public string ShortRegKeyName
        {
            get { return m_strShortRegKeyName; }
        }

        public string SubKeyName
        {
            get { return m_strSubKeyName; }
        }

        public Boolean IncludeSubKeys
        {
            get { return m_fIncludeSubKeys; }
            set { m_fIncludeSubKeys = value; }
        }

        public RegKeyDetails(string strRegKeyName, Boolean fIncludeSubKeys)
        {
            // GetRootKey must run before the other fields are set, because it also fills
            // m_strShortRegKeyName as a side effect.
            m_strFullRegKeyName = strRegKeyName;

            m_regKeyRoot = GetRootKey(strRegKeyName);

            if (m_regKeyRoot == null)
            {
                throw new ArgumentException("Improper Reg Key specified", strRegKeyName);
            }

            // For "HKEY_CURRENT_USER\Software\Foo" the short name is "Software\Foo" and this gives
            // "foo"; only this name is lower-cased.
            m_strSubKeyName = GetSubKeyName(strRegKeyName).ToLower
						(System.Globalization.CultureInfo.InvariantCulture);

            m_fIncludeSubKeys = fIncludeSubKeys;
        }

        public RegistryKey GetRegKeyReadOnly()
        {
            // Opens the key without write access; RegistryKey.OpenSubKey returns null when the key
            // does not exist.
            return m_regKeyRoot.OpenSubKey(m_strShortRegKeyName);
        }

        public RegistryKey GetRegKeyReadWrite()
        {
            // CreateSubKey opens the key for writing, creating it and any missing parents first.
            return m_regKeyRoot.CreateSubKey(m_strShortRegKeyName);
        }

        private RegistryKey GetRootKey(string strRegKeyName)
        {
            RegistryKey regKeyRoot;

            // The prefix must end in a backslash, so a bare hive name with no path falls through
            // to null and the constructor throws.
            if (strRegKeyName.StartsWith("HKEY_LOCAL_MACHINE\\", StringComparison.OrdinalIgnoreCase))
            {
                m_strShortRegKeyName = strRegKeyName.Remove(0, "HKEY_LOCAL_MACHINE\\".Length);
                regKeyRoot = Registry.LocalMachine;
            }
            else if (strRegKeyName.StartsWith("HKEY_CLASSES_ROOT\\", StringComparison.OrdinalIgnoreCase))
            {
                m_strShortRegKeyName = strRegKeyName.Remove(0, "HKEY_CLASSES_ROOT\\".Length);
                regKeyRoot = Registry.ClassesRoot;
            }
            else if (strRegKeyName.StartsWith("HKEY_CURRENT_USER\\", StringComparison.OrdinalIgnoreCase))
            {
                m_strShortRegKeyName = strRegKeyName.Remove(0, "HKEY_CURRENT_USER\\".Length);
                regKeyRoot = Registry.CurrentUser;
            }
            else if (strRegKeyName.StartsWith("HKEY_USERS\\", StringComparison.OrdinalIgnoreCase))
            {
                m_strShortRegKeyName = strRegKeyName.Remove(0, "HKEY_USERS\\".Length);
                regKeyRoot = Registry.Users;
            }
            else if (strRegKeyName.StartsWith("HKEY_CURRENT_CONFIG\\", StringComparison.OrdinalIgnoreCase))
            {
                m_strShortRegKeyName = strRegKeyName.Remove(0, "HKEY_CURRENT_CONFIG\\".Length);
                regKeyRoot = Registry.CurrentConfig;
            }
            else
            {
                regKeyRoot = null;
            }

            return regKeyRoot;
        }

        private string GetSubKeyName(string strRegKeyName)
        {
            // Every accepted path contains the backslash after the hive name, so this index is
            // never -1 here.
            int intSlash = strRegKeyName.LastIndexOf("\\", StringComparison.OrdinalIgnoreCase);
            return strRegKeyName.Substring(intSlash + 1);
        }

        private RegistryKey m_regKeyRoot;
        private string m_strFullRegKeyName;
        private string m_strShortRegKeyName;
        private string m_strSubKeyName;
        private Boolean m_fIncludeSubKeys;
    }
}
