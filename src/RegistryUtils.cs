using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using Microsoft.Win32;

namespace IEDiagDLL
{
    /// <summary>
    /// Utilities to dump the registry.
    /// This file makes heavy use of the Microsoft.Win32 registry
    /// classes.  This documentation makes no attempt to document those
    /// classes (see http://msdn.microsoft.com).
    /// </summary>
    
    internal class RegistryUtils
    {
        /// <summary>
        /// Rebuilt only through ReadRegistryKeys with XML enabled; the root element is created once
        /// and later reads append further RegKey elements to it.
        /// </summary>
        private XmlDocument m_xmlRegistryDump;
        /// <summary>
        /// Keyed by the RegKeyDetails instance passed to the walk, so values group under that
        /// instance; subkeys found by recursion get new instances and therefore their own entries.
        /// </summary>
        private Dictionary<RegKeyDetails, List<RegValueDetails>> m_objRegistryDump;

        // List/hash of reg keys to exclude from any reading/dumping
        private List<RegKeyDetails> m_badKeys;
        /// <summary>
        /// Rebuilt from m_badKeys at the start of every read, with lower-cased full names as keys,
        /// so exclusions added to ExcludedKeys between reads take effect on the next read. Two
        /// excluded entries whose names differ only by case make the Add throw.
        /// </summary>
        private Dictionary<string, RegKeyDetails> m_badKeysHash;


        /// <summary>
        /// Get the registry dump as Xml.
        /// </summary>
        public XmlDocument RegistryDumpAsXml
        {
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
            get
            {
                return this.m_xmlRegistryDump;
            }
        }


        /// <summary>
        /// Get the registry dump as text.
        /// </summary>
        public string RegistryDumpAsText
        {
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
            get
            {
                return GetRegistryDumpAsText();
            }
        }


        /// <summary>
        /// Get the registry dump as objects with value details.
        /// </summary>
        public Dictionary<RegKeyDetails, List<RegValueDetails>> RegistryDumpAsValueDetails
        {
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
            get
            {
                return this.m_objRegistryDump;
            }
        }


        /// <summary>
        /// Get the registry keys that are excluded from the read/dump.
        /// </summary>
        public List<RegKeyDetails> ExcludedKeys
        {
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
            get
            {
                return this.m_badKeys;
            }
        }


        /// <summary>
        /// Call this to ready the instance for a registry dump.
        /// </summary>
        public RegistryUtils()
        {
            m_xmlRegistryDump = new XmlDocument();
            m_objRegistryDump = new Dictionary<RegKeyDetails, List<RegValueDetails>>();
            // m_badKeysHash stays null until the first read, so the walk methods must only be
            // reached through ReadRegistryKeys.
            m_badKeys = new List<RegKeyDetails>();
        }


        /// <summary>
        /// Gets the registry key name for add-on ActiveX controls/scripts.
        /// </summary>
        /// <param name="nArchBitness">Bitness of the OS.  32 for x86 or 
        /// Wow64 on x64, or 64 on native x64.</param>
        /// <returns>Specified registry key name.</returns>
        public static string GetExtensionsRegKeyName(int nArchBitness)
        {
            // Any value other than 64, including 0 or a negative number, selects the native path.
            if (64 == nArchBitness)
            {
                return @"SOFTWARE\Wow6432Node\Microsoft\Internet Explorer\Extensions";
            }
            else
            {
                return @"SOFTWARE\Microsoft\Internet Explorer\Extensions";
            }
        }


        /// <summary>
        /// Gets the registry key name for Explorer Browser Helper Objects (BHOs).
        /// </summary>
        /// <param name="nArchBitness">Bitness of the OS.  32 for x86 or 
        /// Wow64 on x64, or 64 on native x64.</param>
        /// <returns>Specified registry key name.</returns>
        public static string GetBHORegKeyName(int nArchBitness)
        {
            if (64 == nArchBitness)
            {
                return @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\explorer\Browser Helper Objects";
            }
            else
            {
                return @"SOFTWARE\Microsoft\Windows\CurrentVersion\explorer\Browser Helper Objects";
            }
        }


        /// <summary>
        /// Gets the registry key name for Explorer Bars objects (search,
        /// favorites, history, toolbars, etc.)
        /// </summary>
        /// <param name="nArchBitness">Bitness of the OS.  32 for x86 or 
        /// Wow64 on x64, or 64 on native x64.</param>
        /// <returns>Specified registry key name.</returns>
        public static string GetExplorerBarsRegKeyName(int nArchBitness)
        {
            if (64 == nArchBitness)
            {
                return @"Software\Wow6432Node\Microsoft\Internet Explorer\Explorer Bars";
            }
            else
            {
                return @"Software\Microsoft\Internet Explorer\Explorer Bars";
            }
        }

        /// <summary>
        /// Gets the registry key for ActiveX Compatibility.
        /// </summary>
        /// <param name="nArchBitness">Bitness of the OS.  32 for x86 or 
        /// Wow64 on x64, or 64 on native x64.</param>
        /// <returns>Specified registry key name.</returns>
        public static string GetActiveXCompatibilityRegKeyName(int nArchBitness)
        {
            if (64 == nArchBitness)
            {
                return @"Software\Wow6432Node\Microsoft\Internet Explorer\ActiveX Compatibility";
            }
            else
            {
                return @"Software\Microsoft\Internet Explorer\ActiveX Compatibility";
            }
        }

        /// <summary>
        /// Gets the registry key for Installed Distrubution Units.
        /// </summary>
        /// <param name="nArchBitness">Bitness of the OS.  32 for x86 or 
        /// Wow64 on x64, or 64 on native x64.</param>
        /// <returns>Specified registry key name.</returns>
        public static string GetDistributionUnitsRegKeyName(int nArchBitness)
        {
            if (64 == nArchBitness)
            {
                return @"SOFTWARE\Wow6432Node\Microsoft\Code Store Database\Distribution Units";
            }
            else
            {
                return @"SOFTWARE\Microsoft\Code Store Database\Distribution Units";
            }
        }

        /// <summary>
        /// Gets the registry key for registered toolbars.
        /// </summary>
        /// <param name="nArchBitness">Bitness of the OS.  32 for x86 or 
        /// Wow64 on x64, or 64 on native x64.</param>
        /// <returns>Specified registry key name.</returns>
        public static string GetToolbarRegKeyName(int nArchBitness)
        {
            if (64 == nArchBitness)
            {
                return @"SOFTWARE\Wow6432Node\Microsoft\Internet Explorer\Toolbar";
            }
            else
            {
                return @"SOFTWARE\Microsoft\Internet Explorer\Toolbar";
            }
        }


        /// <summary>
        /// Gets the registry key for the path to Ext.dll.
        /// </summary>
        /// <param name="nArchBitness">Bitness of the OS.  32 for x86 or 
        /// Wow64 on x64, or 64 on native x64.</param>
        /// <returns>Specified registry key name.</returns>
        public static string GetExtRegKeyName(int nArchBitness)
        {
            if (64 == nArchBitness)
            {
                return @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Ext";
            }
            else
            {
                return @"Software\Microsoft\Windows\CurrentVersion\Ext";
            }
        }


        /// <summary>
        /// Gets the reg key name for HKCU CLSID entries.
        /// </summary>
        /// <param name="nArchBitness">Bitness of the OS.  32 for x86 or 
        /// Wow64 on x64, or 64 on native x64.</param>
        /// <returns>Specified registry key name.</returns>
        public static string GetCLSIDRegKeyName(int nArchBitness)
        {
            if (64 == nArchBitness)
            {
                // Relative to HKEY_CLASSES_ROOT, not to a hive root, unlike the other key names
                // here.
                return @"Wow6432Node\clsid";
            }
            else
            {
                return @"clsid";
            }
        }


        /// <summary>
        /// Gets the registry keyname for the HKCU Classes hive.
        /// </summary>
        /// <param name="nArchBitness">Bitness of the OS.  32 for x86 or 
        /// Wow64 on x64, or 64 on native x64.</param>
        /// <returns>Specified registry key name.</returns>
        public static string GetHKCUClassesClsidKeyName(int nArchBitness)
        {
            if (64 == nArchBitness)
            {
                return @"SOFTWARE\Classes\Wow6432Node\CLSID";
            }
            else
            {
                return @"SOFTWARE\Classes\CLSID";
            }
        }

        /// <summary>
        /// Gets the registry keyname for the HKLM Classes hive.
        /// </summary>
        /// <param name="nArchBitness">Bitness of the OS.  32 for x86 or 
        /// Wow64 on x64, or 64 on native x64.</param>
        /// <returns>Specified registry key name.</returns>
        public static string GetClassesClsidKeyName(int nArchBitness)
        {
            if (64 == nArchBitness)
            {
                return @"SOFTWARE\Classes\Wow6432Node\CLSID";
            }
            else
            {
                return @"SOFTWARE\Classes\CLSID";
            }
        }


        /// <summary>
        /// Gets the registered name in the registry for the CLSID entry.
        /// </summary>
        /// <remarks>Does not examine any registry entries outside the
        /// space under HKEY_CLASSES_ROOT\clsid (or the subkey thereof, 
        /// depending on the bitness) -- i.e. a CLSID registered for a 
        /// 64-bit object may not be found in the 32-bit CLSID key.</remarks>
        /// <param name="nArchBitness">Bitness of the OS.  32 for x86 or 
        /// Wow64 on x64, or 64 on native x64.</param>
        /// <param name="strCLSID">CLSID to get.</param>
        /// <returns>Registered name for the object for the specified CLSID, 
        /// or null.</returns>
        public static string GetNameFromCLSIDEntry(int nArchBitness, string strCLSID)
        {
            // The comparison is an exact string match against the lower-case, hyphenated form
            // without braces; the same GUID written with braces or upper case is not caught and is
            // looked up normally.
            if(strCLSID == Guid.Empty.ToString())
            {
                // All zeros is the reserved GUID for "none" -- no configured
                // CLSID.
                return null;
            }

            string strRegKey = GetCLSIDRegKeyName(nArchBitness) + "\\" + strCLSID;
            RegistryKey regKeyCLSID = Registry.ClassesRoot.OpenSubKey(strRegKey);
            if (regKeyCLSID == null)
            {
                // If the original CLSID entry isn't present, another bitness
                // may have been registered for the CLSID.  Since we don't 
                // have all code in the key space for the current bitness
                // collected, going to another bitness object's space
                // could produce draconian results.  Therefore we just return
                // null if no entry is found in the current/requested bitness
                // space.
                return null;
            }
            // A CLSID key without a default value yields the placeholder text rather than null, so
            // callers can tell a missing key (null) from an unnamed one. The key opened here is
            // not closed before returning.
            string strName = regKeyCLSID.GetValue("", "(no CLSID name)").ToString();
            return strName;
        }

        /// <summary>
        /// Determines if a given object class identifier (CLSID) is registered
        /// in the current registry and architecture bitness.
        /// </summary>
        /// <param name="nArchitectureBitness">Bitness of the OS.  32 for x86 or 
        /// Wow64 on x64, or 64 on native x64.</param>
        /// <param name="strClsid">The clsid to check for.</param>
        /// <returns>True if the clsid has registry entries.</returns>
        public static bool IsObjectRegistered(int nArchitectureBitness, string strClsid)
        {
            // The CLSID is appended as given, so it must be in the form the registry uses for the
            // subkey name, normally with braces.
            string strRegKey = RegistryUtils.GetCLSIDRegKeyName(nArchitectureBitness) + "\\" + strClsid;
            RegistryKey regKeyCLSID = Registry.ClassesRoot.OpenSubKey(strRegKey);
            if (regKeyCLSID != null)
            {
                regKeyCLSID.Close();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Read a) a list of registry keys and b) t heir values out
        /// and store them in a key-indexed XML DOM object (key as element tag, value
        /// as element content).
        /// </summary>
        /// <param name="regKeyDetails">List of reg key details.</param>
        public void ReadRegistryKeys(List<RegKeyDetails> regKeyDetails)
        {
            this.ReadRegistryKeys(regKeyDetails, true, true);
        }

        /// <summary>
        /// Read a) a list of registry keys and b) t heir values out
        /// and store them in a key-indexed XML DOM object (key as element tag, value
        /// as element content).
        /// </summary>
        /// <param name="regKeyDetails">List of reg key details.</param>
        public void ReadRegistryKeysToStrings(List<RegKeyDetails> regKeyDetails)
        {
            this.ReadRegistryKeys(regKeyDetails, true, false);
        }

        /// <summary>
        /// Read a) a list of registry keys and b) t heir values out
        /// and store them as value detail objects indexed by key.
        /// </summary>
        /// <param name="regKeyDetails">List of reg key details.</param>
        public void ReadRegistryKeysToObjects(List<RegKeyDetails> regKeyDetails)
        {
            this.ReadRegistryKeys(regKeyDetails, false, true);
        }

        /// <summary>
        /// Read a) a list of registry keys and b) t heir values out
        /// and store them in a key-indexed XML DOM object (key as element tag, value
        /// as element content).
        /// </summary>
        /// <param name="regKeyDetails">List of reg key details.</param>
        /// <param name="createXml">Create the XML as part of reading the entries.</param>
        /// <param name="createObj">Create the zOM objects as part of reading the entries.</param>
        private void ReadRegistryKeys(List<RegKeyDetails> regKeyDetails, bool createXml, bool createObj)
        {
            // The root is created only on the first XML read; later reads keep appending RegKey
            // elements, so repeated reads of the same keys produce duplicate entries.
            if (createXml && this.m_xmlRegistryDump.DocumentElement == null)
            {
                this.m_xmlRegistryDump.LoadXml(
                    "<?xml version=\"1.0\" ?>\n" +
                    "<RegDump></RegDump>");
            }

            // Create the hash for the lookup of bad keys
            this.m_badKeysHash = new Dictionary<string, RegKeyDetails>();
            // Both whole keys and single values are excluded through this one hash. A value entry
            // is matched as the key name, a backslash and the value name.
            foreach (RegKeyDetails badEntry in this.m_badKeys)
            {
                this.m_badKeysHash.Add(
                    badEntry.FullRegKeyName.ToLower(CultureInfo.InvariantCulture),
                    badEntry);
            }

            foreach (RegKeyDetails regKeyDetail in regKeyDetails)
            {
                // Each requested key is walked in order; a key that cannot be opened is skipped
                // silently by the walk.
                this.WalkRegistryKey(regKeyDetail, createXml, createObj);
            }
        }


        /// <summary>
        /// Reads a registry key and it's subkey names/values and calls it's
        /// recursively for its subkeys.
        /// </summary>
        /// <param name="keyDetails">Details about the reg key to walk.</param>
        /// <param name="createXml">Create the XML as part of reading the entries.</param>
        /// <param name="createObj">Create the zOM objects as part of reading the entries.</param>
        private void WalkRegistryKey(RegKeyDetails keyDetails, bool createXml, bool createObj)
        {
            using (RegistryKey regKey = keyDetails.GetRegKeyReadOnly())
            {
                if (regKey == null)
                {
                    return;
                }

                // First, see if this reg key is excluded from dump using the exact name.
                bool toss = this.m_badKeysHash.ContainsKey(regKey.Name.ToLower(CultureInfo.InvariantCulture));
                bool recurseForSubkeys = keyDetails.IncludeSubKeys;

                // Check this entry against the excluded list.  If we find it, make
                // sure subkeys are included from the second instance.
                RegKeyDetails nextKeyDetail = null;
                if (toss)
                {
                    nextKeyDetail = this.m_badKeysHash[regKey.Name.ToLower(CultureInfo.InvariantCulture)];
                    // An excluded entry with IncludeSubKeys set to true means only this key's own
                    // values are dropped and its subkeys are not walked; false means the values
                    // are dropped but the subkeys are still walked.
                    recurseForSubkeys = !nextKeyDetail.IncludeSubKeys;
                }

                if (!toss)
                {
                    // Only read the values if not tossed.  If the
                    // registry key is supposed to be tossed, no data is
                    // read from the key itself.
                    this.ReadRegistryValues(keyDetails, regKey, createXml, createObj);
                }

                if (recurseForSubkeys)
                {
                    // Grab the subkey names and recurse if include subkeys is true.
                    foreach (string strSubKeyName in regKey.GetSubKeyNames())
                    {
                        RegKeyDetails subKeyDetail = new RegKeyDetails(
                            keyDetails.FullRegKeyName + "\\" + strSubKeyName, recurseForSubkeys);
                        this.WalkRegistryKey(subKeyDetail, createXml, createObj);
                    }
                }
            }
        }


        /// <summary>
        /// Reads a registry key into a name/value pair element enclosed by a
        /// header element based on the key name.
        /// </summary>
        /// <param name="keyDetails">Details about the reg key to read.</param>
        /// <param name="createXml">Create the XML as part of reading the entries.</param>
        /// <param name="createObj">Create the zOM objects as part of reading the entries.</param>
        private void ReadRegistryValues(RegKeyDetails keyDetails, RegistryKey regKey, bool createXml, bool createObj)
        {
            // Values are read through the key the walk holds open; the walk disposes it.
            {
                if (regKey == null)
                {
                    return;
                }

                // Read either xml or objects, depending on the options.
                XmlElement xmlNodeRegKey = null;

                if (createXml)
                {
                    xmlNodeRegKey = m_xmlRegistryDump.CreateElement("RegKey");
                    xmlNodeRegKey.SetAttribute("Name", regKey.Name);
                    // Appended before any value is read, so a key whose values are all excluded,
                    // or which has no values, still appears as an empty RegKey element.
                    this.m_xmlRegistryDump.DocumentElement.AppendChild(xmlNodeRegKey);
                }

                foreach (string strValueName in regKey.GetValueNames())
                {
                    // Exclusions are based on exact matches of the key name,
                    // a backslash and the value name.
                    bool toss = this.m_badKeysHash.ContainsKey(
                        regKey.Name.ToLower(CultureInfo.InvariantCulture)
                        + "\\" + strValueName.ToLower(CultureInfo.InvariantCulture));

                    if (!toss)
                    {
                        if (createObj)
                        {
                            // Object mode records only the key and the value name; the data is not
                            // read here.
                            RegValueDetails valueDetails = new RegValueDetails(keyDetails, strValueName);

                            // Add the key: either append to the existing list of values or
                            // add a new list.
                            if (this.m_objRegistryDump.ContainsKey(keyDetails))
                            {
                                this.m_objRegistryDump[keyDetails].Add(valueDetails);
                            }
                            else
                            {
                                List<RegValueDetails> valueList = new List<RegValueDetails>();
                                valueList.Add(valueDetails);
                                this.m_objRegistryDump.Add(keyDetails, valueList);
                            }
                        }

                        if (createXml)
                        {
                            RegistryValueKind kind = regKey.GetValueKind(strValueName);
                            XmlElement xmlNodeRegValue = m_xmlRegistryDump.CreateElement("RegValue");
                            // The unnamed default value is reported as "(Default)", which is also
                            // what the text report lines up on.
                            xmlNodeRegValue.SetAttribute("Name", (strValueName == "") ? "(Default)" : strValueName);
                            xmlNodeRegValue.SetAttribute("Type", kind.ToString());

                            // GetValueKind and the conversion each read the value again; a value
                            // removed during the walk can make these calls throw.
                            xmlNodeRegValue.InnerText = RegistryUtils.ConvertValueToString(regKey, strValueName);

                            xmlNodeRegKey.AppendChild(xmlNodeRegValue);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Translate the Xml into a plain text report.
        /// </summary>
        /// <returns>Registry dump as plain/unformatted text.</returns>
        private string GetRegistryDumpAsText()
        {
            if (this.m_xmlRegistryDump == null || this.m_xmlRegistryDump.DocumentElement == null)
            {
                return null;
            }

            StringBuilder strText = new StringBuilder();

            XmlNode xmlRegDump = this.m_xmlRegistryDump.DocumentElement;
            foreach (XmlNode xmlRegKey in xmlRegDump.ChildNodes)
            {
                // Assumes every child of the root is a RegKey element with a Name attribute, as
                // written by ReadRegistryValues; any other child node makes this throw.
                string strRegKeyName = xmlRegKey.Attributes["Name"].Value;
                strText.Append(strRegKeyName + "\n");

                // Walk for the longest name
                int longestName = 0;
                foreach (XmlNode xmlRegValue in xmlRegKey.ChildNodes)
                {
                    string strRegKValueName = xmlRegValue.Attributes["Name"].Value;
                    if (strRegKValueName.Length > longestName)
                    {
                        longestName = strRegKValueName.Length;
                    }
                }

                foreach (XmlNode xmlRegValue in xmlRegKey.ChildNodes)
                {
                    string strRegKValueName = xmlRegValue.Attributes["Name"].Value;
                    strText.Append("  " + strRegKValueName);

                    // Line up the '=' signs, using the longest name as a basic...
                    if (strRegKValueName.Length < longestName)
                    {
                        int padCount = longestName - strRegKValueName.Length;
                        for (int nCount = 0; nCount < padCount; nCount++)
                        {
                            strText.Append(" ");
                        }
                    }
                    string strRegKValueType = xmlRegValue.Attributes["Type"].Value;
                    string strRegKValueValue = xmlRegValue.InnerText;
                    strText.Append(" = [" + strRegKValueType + "] " + strRegKValueValue + "\n");
                }
                strText.Append("\n");
            }
            return strText.ToString();
        }


        /// <summary>
        /// Translates strings to <see cref="RegistryValueKind"/> enum values.
        /// </summary>
        /// <param name="valueKind">The string to translate.</param>
        /// <returns>The mapped enum value.</returns>
        public static RegistryValueKind GetValueKind(string valueKind)
        {
            // kinds and labels are parallel arrays and must stay in the same order; the index
            // found in labels picks the entry in kinds.
            RegistryValueKind[] kinds = new RegistryValueKind[]
            {
                RegistryValueKind.Binary,
                RegistryValueKind.DWord,
                RegistryValueKind.ExpandString,
                RegistryValueKind.MultiString,
                RegistryValueKind.QWord,
                RegistryValueKind.String,
                RegistryValueKind.Unknown
            };

            string[] labels = new string[]
            {
                RegistryValueKind.Binary.ToString().ToUpper(CultureInfo.InvariantCulture),
                RegistryValueKind.DWord.ToString().ToUpper(CultureInfo.InvariantCulture),
                RegistryValueKind.ExpandString.ToString().ToUpper(CultureInfo.InvariantCulture),
                RegistryValueKind.MultiString.ToString().ToUpper(CultureInfo.InvariantCulture),
                RegistryValueKind.QWord.ToString().ToUpper(CultureInfo.InvariantCulture),
                RegistryValueKind.String.ToString().ToUpper(CultureInfo.InvariantCulture),
                RegistryValueKind.Unknown.ToString().ToUpper(CultureInfo.InvariantCulture)
            };

            // The match ignores case, so "dword" and "DWORD" both map to DWord. Input that matches
            // no label, including None, maps to Unknown. A null valueKind throws.
            string toMatch = valueKind.ToUpper(CultureInfo.InvariantCulture);
            for (int nCount = 0; nCount < labels.Length; nCount++)
            {
                if (toMatch.Equals(labels[nCount]))
                {
                    return kinds[nCount];
                }
            }
            return RegistryValueKind.Unknown;
        }


        /// <summary>
        /// Converts the registry binary data to a string.
        /// </summary>
        /// <param name="regKey">The registry key from which the value came.</param>
        /// <param name="strValueName">The value from which the data came.</param>
        /// <returns>String version of the binary value.</returns>
        public static string ConvertValueToString(RegistryKey regKey, string strValueName)
        {
            string strValue = "";
            RegistryValueKind registryValueKind = regKey.GetValueKind(strValueName);

            // The result is a single string: multi-strings are joined with ';' and binary data
            // becomes space-separated hex bytes, for example bytes 1, 171 give "01 AB". An empty
            // multi-string or empty binary value gives "(no value)".
            switch (registryValueKind)
            {
                case RegistryValueKind.MultiString:
                    string[] astrValue = (string[])regKey.GetValue(strValueName);
                    if (astrValue.Length > 0)
                    {
                        strValue = astrValue[0];
                        for (int nCount = 1; nCount < astrValue.Length; nCount++)
                        {
                            strValue += ";" + astrValue[nCount];
                        }
                    }
                    else
                    {
                        strValue = "(no value)";
                    }
                    break;
                case RegistryValueKind.Binary:
                    byte[] abValue = (byte[])regKey.GetValue(strValueName);
                    if (abValue.Length > 0)
                    {
                        strValue = String.Format(CultureInfo.InvariantCulture, "{0:X2}", abValue[0]);
                        for (int nCount = 1; nCount < abValue.Length; nCount++)
                        {
                            strValue += String.Format(CultureInfo.InvariantCulture, " {0:X2}", abValue[nCount]);
                        }
                    }
                    else
                    {
                        strValue = "(no value)";
                    }
                    break;
                case RegistryValueKind.DWord:
                    int nValue = (int)regKey.GetValue(strValueName);
                    // DWORDs are shown as eight hex digits with no "0x"; a negative int prints its
                    // two's complement, for example -1 gives "FFFFFFFF".
                    strValue = String.Format(CultureInfo.InvariantCulture, "{0:X8}", nValue);
                    break;
                case RegistryValueKind.QWord:
                    long nQValue = (long)regKey.GetValue(strValueName);
                    // QWORDs are shown the same way with sixteen digits.
                    strValue = String.Format(CultureInfo.InvariantCulture, "{0:X16}", nQValue);
                    break;

                default:
                    // Covers String, ExpandString and any other kind. A kind whose data is not a
                    // string, such as None, makes this cast throw.
                    strValue = (string)regKey.GetValue(strValueName);
                    break;
            }
            return strValue;
        }


        /// <summary>
        /// Converts a string to an object for storage to the registry.
        /// Conversion is not supported; this method always throws.
        /// </summary>
        /// <param name="value">The string (hex binary) to convert to an object.</param>
        /// <param name="type">The registry value type to convert to.</param>
        /// <returns>Never returns.</returns>
        public static object ConvertStringToValue(string value, RegistryValueKind type)
        {
            // Callers must not rely on this; any call throws.
            throw new Exception("This method has not been implemented.");
        }
    }
}
