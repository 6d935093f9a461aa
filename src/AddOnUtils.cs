/*
 * Finds Internet Explorer add-ons by walking registry keys under HKEY_LOCAL_MACHINE and
 * HKEY_CURRENT_USER for each kind: browser helper objects, toolbars, browser extensions, explorer
 * bars, downloaded ActiveX controls, Phoenix-bit replacement controls, and CLSIDs listed under
 * Ext\Stats. Each entry becomes an AddOnDetails, which is returned only when its
 * PopulateInformation call returns true. Enabling and disabling act on the per-CLSID subkey of
 * HKCU Ext\Settings: disabling sets bit 0x1 of its Flags value, and enabling deletes the subkey.
 * BuildListofSuspectedAddOns matches the module names of enabled add-ons against event log entries
 * and ranks each match by the age of its first event. GetAddOnInformation appends add-ons to an
 * XML document and a list held by the instance, and the two properties report that accumulated
 * state as XML or as text; the static name tables are shared by all instances and refilled by
 * every constructor call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;
using Microsoft.Win32;
using System.Runtime.InteropServices;


namespace IEDiagDLL
{
	/// <summary>
	/// Enumerates, enables, disables and reports Internet Explorer add-ons.
	/// </summary>
    class AddOnUtils
    {
        /// <summary>
        /// Keys of the UsageTypes label table; within this class the enum is only used to fill that
        /// table in the constructor.
        /// </summary>
        public enum USAGE_TYPES { HasBeenUsedByIE, RunsWithoutPermission, DownloadedActiveX, PerUser };
     

        /// <summary>
        /// Has no root element until GetAddOnInformation first loads the "Add-ons" root; after that
        /// every logged add-on is appended as an "Add-on" child, and AddOnInformationAsXml hands
        /// out this same instance.
        /// </summary>
        private XmlDocument m_xmlDoc;
        /// <summary>
        /// Passed into every AddOnDetails this class creates, and its VersionInfo.FileMajorPart
        /// decides whether the Ext\Stats Flags check in GetAddOnThatHasBeenUsedByIE runs.
        /// </summary>
        private IEConfig m_IEConfig;


        /// <summary>
        /// Static, so all instances share these tables, and each constructor call replaces them
        /// with fresh copies. AddAddOnInfoToXml and the text report index AddOnTypes directly, so
        /// an ADDON_TYPES value without an entry would throw KeyNotFoundException there.
        /// </summary>
        public static Dictionary<USAGE_TYPES, string> UsageTypes;
        public static Dictionary<ADDON_TYPES, string> AddOnTypes;

        private Dictionary<string,AddOnDetails> m_addOnsInXmlDoc;
        /// <summary>
        /// Holds the same add-ons that were appended to m_xmlDoc, in the same order, and is the
        /// only source for the text report. Nothing here clears it, so successive
        /// GetAddOnInformation calls accumulate, and passing an add-on twice logs it twice.
        /// </summary>
        private List<AddOnDetails> m_AddOnsToLog;

        public XmlDocument AddOnInformationAsXml
        {
            // Before the first GetAddOnInformation call this document has no root element.
            get { return m_xmlDoc; }
        }

        public string AddOnInformationAsText
        {
            // Rebuilt from m_AddOnsToLog on every read; yields null until GetAddOnInformation has
            // created the XML root.
            get { return GetAddOnInformationAsText();}
        }


		/// <summary>
		/// Constructs an instance of the AddOns class.
		/// </summary>
        public AddOnUtils(IEConfig IEConfig)
        {
            // The collections start empty; the XML root is created by GetAddOnInformation, not
            // here.
            m_IEConfig = IEConfig;
            m_xmlDoc = new XmlDocument();
            m_addOnsInXmlDoc = new Dictionary<string, AddOnDetails>();
            m_AddOnsToLog = new List<AddOnDetails>();

            // Assigning new dictionaries resets the static tables for every instance, not just
            // this one.
            UsageTypes = new Dictionary<USAGE_TYPES, string>();
            UsageTypes.Add(USAGE_TYPES.HasBeenUsedByIE, "Add-on has been used by Internet Explorer");
            UsageTypes.Add(USAGE_TYPES.RunsWithoutPermission, "Add-on runs without requiring permission");
            UsageTypes.Add(USAGE_TYPES.DownloadedActiveX, "Downloaded ActiveX Control");
            UsageTypes.Add(USAGE_TYPES.PerUser, "Per-User Control");

            AddOnTypes = new Dictionary<ADDON_TYPES, string>();
            AddOnTypes.Add(ADDON_TYPES.ActiveXControl, "ActiveX Control");
            AddOnTypes.Add(ADDON_TYPES.ActiveXControlPhoenixBit, "ActiveX Control (Phoenix Bit)");
            AddOnTypes.Add(ADDON_TYPES.BHO, "Browser Helper Object");
            AddOnTypes.Add(ADDON_TYPES.BrowserExtension, "Browser Extension");
            AddOnTypes.Add(ADDON_TYPES.ExplorerBar, "Explorer Bar");
            AddOnTypes.Add(ADDON_TYPES.Toolbar, "Toolbar");
            AddOnTypes.Add(ADDON_TYPES.Unknown, "Unknown");
        }
       



        /// <summary>
        /// Disables the add-on.
        /// </summary>
        /// <param name="addon">The add-on.</param>
        /// <returns>Returns true if the add-on is disabled successfully.</returns>
        public bool DisableAddon(AddOnDetails addon)
        {
            // Disable the add-on.
            RegistryKey baseKey = Registry.CurrentUser;
            // Opened writable because a per-add-on subkey may have to be created under it. If
            // Ext\Settings itself does not exist, the method returns false without creating it, so
            // disabling needs that parent key already present.
            RegistryKey extSettingsKey = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Ext\Settings", true);
            if (extSettingsKey == null)
            {
                return false;
            }

            bool fCreated = false;
            // The subkey is named after the add-on's CLSID string exactly as it is stored in
            // addon.Clsid.
            RegistryKey addonKeyInExtSettings = extSettingsKey.OpenSubKey(addon.Clsid.ToString(), true);
            if (addonKeyInExtSettings == null)
            {
                // fCreated marks an entry with no prior settings, so it is initialised below
                // instead of merged.
                addonKeyInExtSettings = extSettingsKey.CreateSubKey(addon.Clsid.ToString());
                fCreated = true;
                if (addonKeyInExtSettings == null)
                {
                    extSettingsKey.Close();
                    return false;
                }
            }

            int nFlags = 0;
            // An existing subkey without a Flags value is treated like a new one, since it has no
            // bits to preserve.
            if (addonKeyInExtSettings.GetValue("Flags") == null)
            {
                fCreated = true;
            }

            // If a sub-key was created then the add-on wasn't listed in the Ext\Settings sub-key.
            if (fCreated)
            {
                // A fresh entry gets Flags = 1 plus a Version value of "*".
                nFlags = 0x1;
                addonKeyInExtSettings.SetValue("Flags", nFlags, RegistryValueKind.DWord);
                addonKeyInExtSettings.SetValue("Version", "*", RegistryValueKind.String);
            }
            else
            {
                // Existing bits are kept and only bit 0x1 is added. For example, stored Flags 0x4
                // becomes 0x5, and 0x1 stays 0x1, so disabling an already disabled add-on leaves
                // the value unchanged.
                nFlags = (int)addonKeyInExtSettings.GetValue("Flags");
                nFlags |= 0x1;
                addonKeyInExtSettings.SetValue("Flags", nFlags, RegistryValueKind.DWord);
            }
            addonKeyInExtSettings.Close();
            extSettingsKey.Close();

            // The in-memory flag changes only after the registry writes went through; every early
            // return leaves it untouched.
            addon.Enabled = false;
            return true;
        }



        /// <summary>
        /// Enables the add-on.
        /// </summary>
        /// <param name="addon">The add-on.</param>
        /// <returns>Returns true if the add-on is enabled successfully.</returns>
        public bool EnableAddon(AddOnDetails addon)
        {
            RegistryKey baseKey = Registry.CurrentUser;

            // The same CLSID string that DisableAddon uses as the subkey name, so both methods
            // address the same Ext\Settings entry.
            string strClsid = addon.Clsid.ToString();

            // Enable the add-on.
            RegistryKey extSettingsKey = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Ext\Settings", true);
            if (extSettingsKey == null)
            {
                return false;
            }
            // Opened read-only just to test that an entry exists. With no entry, the add-on was
            // not disabled through this key and the method reports false.
            RegistryKey addonKeyInExtSettings = extSettingsKey.OpenSubKey(strClsid);
            if (addonKeyInExtSettings == null)
            {
                extSettingsKey.Close();
                return false;
            }
            addonKeyInExtSettings.Close();
            // Deleting the whole subkey removes Flags together with the Version value that
            // DisableAddon wrote, instead of clearing only bit 0x1. Any other values stored in
            // that entry are removed as well.
            extSettingsKey.DeleteSubKey(strClsid);
            extSettingsKey.Close();

            // Set only when the subkey was found and deleted.
            addon.Enabled = true;
            return true;
        }



        /// <summary>
        /// Clears the caller's list, then, for each enabled add-on, collects every event whose
        /// faulting module equals the add-on's module name or whose message contains it, ignoring
        /// case. Each matched add-on becomes one SuspectedAddOn, ranked by the age of its first
        /// collected event and inserted so that higher enum values come first. When any suspects
        /// were found, their names are appended to strLog in discovery order, and the count is
        /// returned.
        /// </summary>
        public int BuildListofSuspectedAddOns(List<AddOnDetails> addOnsList, List<EventLogEntryDetails> eventLogEntryList, 
            ref List<SuspectedAddOn> suspectedAddons, ref StringBuilder strLog)
        {
            if (suspectedAddons.Count > 0)
                suspectedAddons.Clear();

            // Collects the suspect names for the log in the order they are found, which can differ
            // from the sorted order of suspectedAddons.
            StringBuilder sbSuspectAddon = new StringBuilder();
            foreach (AddOnDetails addon in addOnsList)
            {
                // Called before the Enabled check, and its return value is ignored here; the
                // add-on is still compared even if the call reports false.
                addon.PopulateInformation();

                // Disabled add-ons are skipped entirely, so they never appear among the suspects.
                if (addon.Enabled == false)
                    continue;

                SuspectedAddOn suspectedAddon = null;
                foreach (EventLogEntryDetails eventLogEntry in eventLogEntryList)
                {
                    // Both names are uppercased with the invariant culture. The uppercased module
                    // name also feeds the Contains test on the uppercased message, which makes
                    // that test case-insensitive too.
                    string strAddonModuleName = addon.ModuleName.ToUpper(CultureInfo.InvariantCulture);
                    string strEventModuleName = eventLogEntry.FaultingModule.ToUpper(CultureInfo.InvariantCulture);
                    // An empty module name would be contained in every message, so add-ons without
                    // a module name are never matched.
                    if (strAddonModuleName.Length > 0)
                    {
                        if (String.Compare(strAddonModuleName, strEventModuleName, StringComparison.OrdinalIgnoreCase) == 0 ||
                             eventLogEntry.Message.ToUpper(CultureInfo.InvariantCulture).Contains(strAddonModuleName))
                        {
                            // Created on the first matching event and reused for later ones, so
                            // one add-on yields one suspect holding all of its matching events.
                            if (suspectedAddon == null)
                                suspectedAddon = new SuspectedAddOn(addon);

                            suspectedAddon.AddEventLogEntry(eventLogEntry);
                        }
                    }
                }

                // Add suspected add-on.
                if (suspectedAddon != null)
                {
                    // Set probability rank.
                    if (suspectedAddon.EventLogEntries.Count > 0)
                    {
                        // Ranking looks only at EventLogEntries[0], and each test requires the
                        // event to be strictly later than the cutoff. If now is the 20th at noon,
                        // an event on the 16th is High. An event at exactly noon on the 15th is
                        // not later than the 5-day cutoff, so it falls to the 10-day test (cutoff
                        // noon on the 10th) and becomes Medium. An event on the 9th is Low.
                        DateTime dtCheck = DateTime.Now;
                        dtCheck = dtCheck.Subtract(TimeSpan.FromDays(5));  // 5 days ago
                        DateTime checkDate = suspectedAddon.EventLogEntries[0].TimeGenerated;
                        if (checkDate.CompareTo(dtCheck) > 0)
                        {
                            suspectedAddon.ProbabilityRanking = SuspectedAddOn.PROBABILITY_RANKING.High;
                        }
                        else
                        {
                            dtCheck = DateTime.Now.Subtract(TimeSpan.FromDays(10));  // 10 days ago

                            if (suspectedAddon.EventLogEntries[0].TimeGenerated.CompareTo(dtCheck) > 0)
                            {
                                suspectedAddon.ProbabilityRanking = SuspectedAddOn.PROBABILITY_RANKING.Medium;
                            }
                            else
                            {
                                suspectedAddon.ProbabilityRanking = SuspectedAddOn.PROBABILITY_RANKING.Low;
                            }
                        }
                    }


                    // Insert into list and sort: before the first suspect with a lower ranking.
                    int nInsertAt = suspectedAddons.FindIndex(s => (int)s.ProbabilityRanking < (int)suspectedAddon.ProbabilityRanking);
                    // FindIndex returns the first suspect whose ranking value is numerically lower
                    // than the new one, and inserting there keeps the list in descending enum
                    // order. A suspect whose rank equals existing ones goes after them, so
                    // discovery order is kept within a rank. When no lower-ranked suspect exists,
                    // -1 comes back and the suspect is appended.
                    if (nInsertAt >= 0)
                    {
                        suspectedAddons.Insert(nInsertAt, suspectedAddon);
                    }
                    else
                    {
                        suspectedAddons.Add(suspectedAddon);
                    }
                    sbSuspectAddon.AppendLine("    " + addon.Name);
                    suspectedAddon = null;
                }
            }


            // The log block is written only when at least one suspect exists; otherwise strLog is
            // left unchanged.
            if (suspectedAddons.Count > 0)
            {
                strLog.AppendLine("----------------------------------------------------");
                strLog.AppendLine("Found [" + suspectedAddons.Count + "] Suspect Add-on(s):");
                strLog.AppendLine(sbSuspectAddon.ToString());
                strLog.AppendLine("----------------------------------------------------");
            }

            return suspectedAddons.Count;
        }


        /// <summary>
        /// Gets a list of the add-ons that have been disabled.
        /// </summary>
        public List<AddOnDetails> GetDisabledAddOns(int nArchitectureBitness)
        {
            // Combines five categories; Phoenix-bit controls and Ext\Stats-only add-ons are not
            // included. Each Get* call returns only add-ons whose PopulateInformation succeeded,
            // and the filter relies on the Enabled value those objects carry.
            List<AddOnDetails> listAddons = new List<AddOnDetails>();
            List<AddOnDetails> listAllAddons = new List<AddOnDetails>();

            listAllAddons.AddRange(GetDownloadedActiveXControls(nArchitectureBitness));
            listAllAddons.AddRange(GetToolbars(nArchitectureBitness));
            listAllAddons.AddRange(GetBrowserHelperObjects(nArchitectureBitness));
            listAllAddons.AddRange(GetInternetExplorerExtensions(nArchitectureBitness));
            listAllAddons.AddRange(GetExplorerBars(nArchitectureBitness));

            foreach (AddOnDetails addon in listAllAddons)
            {
                if (addon.Enabled == false)
                {
                    listAddons.Add(addon);
                }
            }

            return listAddons;
        }



        /// <summary>
        /// Get the browser extension name by trying different techniques until something gets found.
        /// </summary>
        private String GetBrowserExtensionName(AddOnDetails addOn, RegistryKey regKeyAddOn)
        {
            // Tries the MenuText value, then ButtonText, then the name from the add-on's CLSID
            // registration, then the key's default value. The first non-null, non-empty string
            // wins, and "(unknown)" is returned when all four fail. The CLSID lookup reads
            // addOn.Clsid and ArchitectureBitness, so both must be set before this is called.
            String strName = (String)regKeyAddOn.GetValue("MenuText");
            if (strName != null && strName.Length > 0)
            {
                return strName;
            }

            strName = (String)regKeyAddOn.GetValue("ButtonText");
            if (strName != null && strName.Length > 0)
            {
                return strName;
            }

            strName = RegistryUtils.GetNameFromCLSIDEntry(addOn.ArchitectureBitness, addOn.Clsid);
            if (strName != null && strName.Length > 0)
            {
                return strName;
            }

            strName = (String)regKeyAddOn.GetValue("");
            if (strName != null && strName.Length > 0)
            {
                return strName;
            }

            // Couldn't find a name.
            return "(unknown)";
        }




        /// <summary>
        /// Builds a browser-extension add-on from one subkey of the Extensions key, whose name is
        /// the extension's own GUID. The subkey's value names decide the kind: a ClsidExtension or
        /// BandCLSID value supplies the implementing COM CLSID, while an Exec or Script value leads
        /// to a module path. Returns null if the subkey cannot be opened, if an unrecognised value
        /// leaves the add-on invalid, or if PopulateInformation fails.
        /// </summary>
        public AddOnDetails GetInternetExplorerExtension(int nArchitectureBitness, RegistryKey regParentKey, string strExtensionClsid)
        {
            AddOnDetails addon = new AddOnDetails(m_IEConfig);
            addon.AddOnType = ADDON_TYPES.BrowserExtension;
            addon.AddOnGUID = strExtensionClsid;
            addon.ArchitectureBitness = nArchitectureBitness;
            // Recorded from the parent key's full name, hive included, before the subkey is known
            // to exist; if opening the subkey fails below, the partly built object is discarded.
            addon.AddRegKey(regParentKey.Name + "\\" + strExtensionClsid, true);
            addon.IsValid = true;
            addon.IsRegisteredAsAddOn = true;

            RegistryKey regKeyAddOn = regParentKey.OpenSubKey(strExtensionClsid);
            if (regKeyAddOn == null)
            {
                return null;
            }

            // Get the list of values for the node.
            foreach (string strValueName in regKeyAddOn.GetValueNames())
            {
                // Value names are compared after lowercasing with the invariant culture, so any
                // letter case of ClsidExtension or BandCLSID matches.
                if (strValueName.ToLower(CultureInfo.InvariantCulture) == "clsidextension" || strValueName.ToLower(CultureInfo.InvariantCulture) == "bandclsid")
                {
                    // Clsid becomes the COM object the value names, which may differ from the
                    // extension key's GUID kept in AddOnGUID. Breaking on the first recognised
                    // value means no later value can undo IsValid.
                    addon.Clsid = (String)regKeyAddOn.GetValue(strValueName, Guid.Empty.ToString());
                    addon.IsValid = true;
                    addon.IsRegisteredAsAddOn = true;
                    break;
                }
                else if (strValueName.ToLower(CultureInfo.InvariantCulture) == "exec" || strValueName.ToLower(CultureInfo.InvariantCulture) == "script")
                {
                    // Folded, Spiders, and Slices have an EXEC or SCRIPT value.
                    addon.Clsid = addon.AddOnGUID;
                    // These extensions have no separate COM object here, so the key's own GUID
                    // doubles as Clsid. The module path is the value's data with environment
                    // variables expanded; for example, "%SystemRoot%\x.exe" becomes a path under
                    // the actual Windows directory.
                    addon.ModuleNameFullPath = Environment.ExpandEnvironmentVariables((String)regKeyAddOn.GetValue(strValueName, "(unknown)"));
                    addon.IsValid = true;
                    addon.IsRegisteredAsAddOn = true;
                    break;
                }
                else
                {
                    // There seems to be other ways for adding a browser extension, such as using dragndrop and hotkeys, which have not been handled. 
                    addon.IsValid = false;
                    // Each unrecognised value marks the add-on invalid until a recognised one
                    // appears later in the enumeration. A key with no values at all keeps the
                    // IsValid = true set before the loop.
                    addon.IsRegisteredAsAddOn = false;
                }
            }

            // Runs after the loop because GetBrowserExtensionName needs the Clsid chosen above.
            addon.Name = GetBrowserExtensionName(addon, regKeyAddOn);

            if (regKeyAddOn != null)
            {
                regKeyAddOn.Close();
            }

            // && short-circuits, so PopulateInformation runs only for valid extensions.
            if (addon.IsValid == true && addon.PopulateInformation() == true)
                return addon;

            return null;
        }



        /// <summary>
        /// Reads the same relative Extensions key under HKLM and then HKCU, skipping a hive that
        /// lacks it. Machine-wide entries come first in the result, and a GUID present in both
        /// hives yields two add-ons.
        /// </summary>
        public List<AddOnDetails> GetInternetExplorerExtensions(int nArchitectureBitness)
        {
            List<AddOnDetails> listAddOns = new List<AddOnDetails>();

            string strRegKeyName = RegistryUtils.GetExtensionsRegKeyName(nArchitectureBitness);
            List<RegistryKey> extensionKeys = new List<RegistryKey>();
            extensionKeys.Add(Registry.LocalMachine.OpenSubKey(strRegKeyName));
            extensionKeys.Add(Registry.CurrentUser.OpenSubKey(strRegKeyName));

            foreach (RegistryKey registryKey in extensionKeys)
            {
                if (registryKey != null)
                {
                    // Get the list of sub-keys for the node.
                    foreach (string strSubKeyName in registryKey.GetSubKeyNames())
                    {
                        AddOnDetails details = GetInternetExplorerExtension (nArchitectureBitness, registryKey, strSubKeyName);
                        if (details != null)
                        {
                            listAddOns.Add(details);
                        }
                    }
                    // Each opened hive key is closed once its subkeys are processed.
                    registryKey.Close();
                }
            }

            return listAddOns;
        }

        /// <summary>
        /// Returns null for a CLSID with no COM registration, before any object is built.
        /// </summary>
        public AddOnDetails GetBrowserHelperObject(int nArchitectureBitness, string strParentKeyName, string strBHOClsid)
        {
            // We need to verify the the clsid key actually exists. Cyberotec's communicator pollutes this area with false positives.
            if (RegistryUtils.IsObjectRegistered(nArchitectureBitness, strBHOClsid) == false)
            {
                return null;
            }

            AddOnDetails addon = new AddOnDetails(m_IEConfig);
            addon.AddOnType = ADDON_TYPES.BHO;
            addon.AddOnGUID = strBHOClsid;
            addon.Clsid = addon.AddOnGUID;
            addon.ArchitectureBitness = nArchitectureBitness;
            // The recorded key combines the parent's full name, hive included, with the CLSID
            // subkey name.
            addon.AddRegKey(strParentKeyName + "\\" + strBHOClsid, true);
            addon.IsValid = true;
            addon.IsRegisteredAsAddOn = true;

            // Only add-ons whose details could be gathered are returned; otherwise the result is
            // null.
            if (addon.PopulateInformation() == true)
                return addon;

            return null;
        }


        /// <summary>
        /// Every subkey name under the BHO key in each hive is taken as a CLSID. HKLM results
        /// precede HKCU ones, and duplicates across hives are not merged.
        /// </summary>
        public List<AddOnDetails> GetBrowserHelperObjects(int nArchitectureBitness)
        {
            List<AddOnDetails> listAddOns = new List<AddOnDetails>();

            string strRegKeyName = RegistryUtils.GetBHORegKeyName(nArchitectureBitness);
            List<RegistryKey> bhoKeys = new List<RegistryKey>();
            bhoKeys.Add (Registry.LocalMachine.OpenSubKey(strRegKeyName));
            bhoKeys.Add (Registry.CurrentUser.OpenSubKey(strRegKeyName));

            foreach (RegistryKey registryKey in bhoKeys)
            {
                if (registryKey != null)
                {
                    // Get the list of sub-keys for the node.
                    foreach (string strSubKeyName in registryKey.GetSubKeyNames())
                    {
                        AddOnDetails details = GetBrowserHelperObject(nArchitectureBitness, registryKey.Name, strSubKeyName);
                        if (details != null)
                        {
                            listAddOns.Add(details);
                        }
                    }

                    registryKey.Close();
                }
            }

            return listAddOns;
        }



        /// <summary>
        /// Same steps as GetBrowserHelperObject with the Toolbar type; strToolbarCLSID arrives as a
        /// registry value name rather than a subkey name.
        /// </summary>
        public AddOnDetails GetToolbar(int nArchitectureBitness, string strParentKeyName, string strToolbarCLSID)
        {
            if (RegistryUtils.IsObjectRegistered(nArchitectureBitness, strToolbarCLSID) == false)
            {
                return null;
            }

            AddOnDetails addon = new AddOnDetails(m_IEConfig);
            addon.AddOnType = ADDON_TYPES.Toolbar;
            addon.AddOnGUID = strToolbarCLSID;
            addon.Clsid = addon.AddOnGUID;
            addon.ArchitectureBitness = nArchitectureBitness;
            addon.AddRegKey(strParentKeyName + "\\" + strToolbarCLSID, true);
            addon.IsValid = true;
            addon.IsRegisteredAsAddOn = true;

            if (addon.PopulateInformation() == true)
                return addon;

            return null;
        }

        public List<AddOnDetails> GetToolbars(int nArchitectureBitness)
        {
            List<AddOnDetails> listAddOns = new List<AddOnDetails>();

            // Toolbars are listed as value names under the Toolbar key, not as subkeys. The value
            // names are enumerated and each one is treated as a CLSID; the values' data is not
            // read.
            string strRegKeyName = RegistryUtils.GetToolbarRegKeyName(nArchitectureBitness);
            List<RegistryKey> toolbarKeys = new List<RegistryKey>();
            toolbarKeys.Add(Registry.LocalMachine.OpenSubKey(strRegKeyName));
            toolbarKeys.Add(Registry.CurrentUser.OpenSubKey(strRegKeyName));

            foreach (RegistryKey registryKey in toolbarKeys)
            {
                if (registryKey != null)
                {
                    // Get the list of values for the node.
                    foreach (string strValueName in registryKey.GetValueNames())
                    {
                        AddOnDetails details = GetToolbar(nArchitectureBitness, registryKey.Name, strValueName);
                        if (details != null)
                        {
                            listAddOns.Add(details);
                        }
                    }
                    registryKey.Close();
                }
            }

            return listAddOns;
        }


        /// <summary>
        /// Same steps as the other single-add-on builders, typed as an ActiveX control; the CLSID
        /// is the name of a subkey of the distribution-units key.
        /// </summary>
        public AddOnDetails GetDownloadedActiveXControl(int nArchitectureBitness, string strParentKeyName, string strActiveXCLSID)
        {
            if (RegistryUtils.IsObjectRegistered(nArchitectureBitness, strActiveXCLSID) == false)
            {
                return null;
            }

            AddOnDetails addon = new AddOnDetails(m_IEConfig);
            addon.AddOnType = ADDON_TYPES.ActiveXControl;
            addon.AddOnGUID = strActiveXCLSID;
            addon.Clsid = addon.AddOnGUID;
            addon.ArchitectureBitness = nArchitectureBitness;
            addon.AddRegKey(strParentKeyName + "\\" + strActiveXCLSID, true);
            addon.IsValid = true;
            addon.IsRegisteredAsAddOn = true;

            if (addon.PopulateInformation() == true)
                return addon;

            return null;
        }




        public List<AddOnDetails> GetDownloadedActiveXControls(int nArchitectureBitness)
        {
            List<AddOnDetails> listAddOns = new List<AddOnDetails>();

            // Downloaded controls are read from HKLM only; if that key is absent, an empty list is
            // returned.
            string strRegKeyName = RegistryUtils.GetDistributionUnitsRegKeyName(nArchitectureBitness);
            RegistryKey activeXNode = Registry.LocalMachine.OpenSubKey(strRegKeyName);
            if (activeXNode == null)
            {
                return listAddOns;
            }

            // Get the list of sub-keys for the node.
            foreach (string strSubKeyName in activeXNode.GetSubKeyNames())
            {
                AddOnDetails details = GetDownloadedActiveXControl(nArchitectureBitness, activeXNode.Name, strSubKeyName);
                if (details != null)
                {
                    listAddOns.Add(details);
                }
            }

            if (activeXNode != null)
            {
                activeXNode.Close();
            }

            return listAddOns;
        }


        /// <summary>
        /// Same steps with the ExplorerBar type; strActiveXCLSID here receives an explorer-bar
        /// subkey name.
        /// </summary>
        public AddOnDetails GetExplorerBar(int nArchitectureBitness, string strParentKeyName, string strActiveXCLSID)
        {
            if (RegistryUtils.IsObjectRegistered(nArchitectureBitness, strActiveXCLSID) == false)
            {
                return null;
            }

            AddOnDetails addon = new AddOnDetails(m_IEConfig);
            addon.AddOnType = ADDON_TYPES.ExplorerBar;
            addon.AddOnGUID = strActiveXCLSID;
            addon.Clsid = addon.AddOnGUID;
            addon.ArchitectureBitness = nArchitectureBitness;
            addon.AddRegKey(strParentKeyName + "\\" + strActiveXCLSID, true);
            addon.IsValid = true;
            addon.IsRegisteredAsAddOn = true;

            if (addon.PopulateInformation() == true)
                return addon;

            return null;
        }


        public List<AddOnDetails> GetExplorerBars(int nArchitectureBitness)
        {
            List<AddOnDetails> listAddOns = new List<AddOnDetails>();

            // HKLM then HKCU, as with the other two-hive scans, so machine-wide explorer bars come
            // first.
            string strRegKeyName = RegistryUtils.GetExplorerBarsRegKeyName(nArchitectureBitness);
            List<RegistryKey> explorerBarKeys = new List<RegistryKey>();
            explorerBarKeys.Add(Registry.LocalMachine.OpenSubKey(strRegKeyName));
            explorerBarKeys.Add(Registry.CurrentUser.OpenSubKey(strRegKeyName));

            foreach (RegistryKey registryKey in explorerBarKeys)
            {
                if (registryKey != null)
                {
                    // Get the list of sub-keys for the node.
                    foreach (string strSubKeyName in registryKey.GetSubKeyNames())
                    {
                        AddOnDetails details = GetExplorerBar(nArchitectureBitness, registryKey.Name, strSubKeyName);
                        if (details != null)
                        {
                            listAddOns.Add(details);
                        }
                    }

                    registryKey.Close();
                }
            }

            return listAddOns;
        }


        /// <summary>
        /// Builds the add-on for the replacement control named by a killed control's
        /// AlternateCLSID; the replacement's CLSID must be COM-registered or null is returned. The
        /// recorded registry keys are the killed control's compatibility key and, when the killed
        /// CLSID is still registered, its CLSID key under HKEY_CLASSES_ROOT for the given bitness.
        /// </summary>
        public AddOnDetails GetPhoenixBitControl(int nArchitectureBitness, string strKilledControlFullPath, string strKilledControlCLSID, string strPhoenixBitCLSID)
        {
            if (RegistryUtils.IsObjectRegistered(nArchitectureBitness, strPhoenixBitCLSID) == false)
            {
                return null;
            }


            AddOnDetails addon = new AddOnDetails(m_IEConfig);
            addon.AddOnType = ADDON_TYPES.ActiveXControlPhoenixBit;
            addon.AddOnGUID = strPhoenixBitCLSID;
            addon.Clsid = addon.AddOnGUID;
            addon.ArchitectureBitness = nArchitectureBitness;
            addon.IsValid = true;
            addon.IsRegisteredAsAddOn = true;

            addon.AddRegKey(strKilledControlFullPath, true);
            if (RegistryUtils.IsObjectRegistered(nArchitectureBitness, strKilledControlCLSID) == true)
            {
                // The path is built from the hive name, the bitness-specific CLSID key name and
                // the killed CLSID, so this second key lies in HKEY_CLASSES_ROOT, not in the
                // compatibility key.
                addon.AddRegKey(Registry.ClassesRoot.Name + "\\" + RegistryUtils.GetCLSIDRegKeyName(nArchitectureBitness) + "\\" + strKilledControlCLSID, true);
            }

            if (addon.PopulateInformation() == true)
                return addon;

            return null;
        }



        /// <summary>
        /// Each subkey of the HKLM ActiveX compatibility key is a killed control's CLSID. Only
        /// subkeys with a non-empty AlternateCLSID produce an add-on, and each replacement CLSID is
        /// listed once even if several killed controls name it.
        /// </summary>
        public List<AddOnDetails> GetPhoenixBitControls(int nArchitectureBitness)
        {
            List<AddOnDetails> listAddOns = new List<AddOnDetails>();

            string strRegKeyName = RegistryUtils.GetActiveXCompatibilityRegKeyName(nArchitectureBitness);
            RegistryKey activeXCompatibilityNode = Registry.LocalMachine.OpenSubKey(strRegKeyName);
            if (activeXCompatibilityNode == null)
            {
                return listAddOns;
            }


            // Get the list of sub-keys for the node.
            foreach (string strSubKeyName in activeXCompatibilityNode.GetSubKeyNames())
            {
                // Opened by its full relative path from LocalMachine rather than through the
                // parent key object; a null result skips the subkey.
                RegistryKey nodeActiveX = Registry.LocalMachine.OpenSubKey(strRegKeyName + "\\" + strSubKeyName);
                try
                {
                    if (nodeActiveX != null)
                    {
                        // A missing value defaults to "", so the Length test skips controls
                        // without a replacement.
                        string strPhoenixBitCLSID = (String)nodeActiveX.GetValue("AlternateCLSID", "");
                        if (strPhoenixBitCLSID.Length > 0)
                        {
                            // Make sure there aren't any duplicates.
                            bool fFounDuplicate = false;
                            foreach (AddOnDetails detailCheck in listAddOns)
                            {
                                // The duplicate test is an exact, case-sensitive string comparison
                                // against AddOnGUID, so the same CLSID written in different letter
                                // case would be listed twice.
                                if (detailCheck.AddOnGUID == strPhoenixBitCLSID)
                                {
                                    fFounDuplicate = true;
                                    break;
                                }
                            }

                            if (fFounDuplicate == false)
                            {
                                // nodeActiveX.Name is the full path including the hive, and it is
                                // recorded as the killed control's key.
                                AddOnDetails details = GetPhoenixBitControl(nArchitectureBitness, nodeActiveX.Name, strSubKeyName, strPhoenixBitCLSID);
                                if (details != null)
                                {
                                    listAddOns.Add(details);
                                }
                            }
                        }

                        nodeActiveX.Close();
                    }
                }
                finally
                {
                    if (nodeActiveX != null)
                    {
                        // The finally block releases the subkey even if building the add-on
                        // throws.
                        nodeActiveX.Dispose();
                    }
                }
            }

            if (activeXCompatibilityNode != null)
            {
                activeXCompatibilityNode.Close();
            }

            return listAddOns;
        }



        /// <summary>
        /// Builds an ActiveX-typed add-on for a CLSID found under HKCU Ext\Stats, returning null
        /// when the CLSID has no COM registration. IsRegisteredAsAddOn is not set here;
        /// GetAddOnsThatHaveBeenUsedByIE sets it to false on what this method returns.
        /// </summary>
        public AddOnDetails GetAddOnThatHasBeenUsedByIE(int nArchitectureBitness, RegistryKey regParentKeyName, string strAddOnCLSID)
        {
            if (RegistryUtils.IsObjectRegistered(nArchitectureBitness, strAddOnCLSID) == false)
            {
                return null;
            }

            AddOnDetails addon = new AddOnDetails(m_IEConfig);
            addon.AddOnType = ADDON_TYPES.ActiveXControl;
            addon.AddOnGUID = strAddOnCLSID;
            addon.Clsid = addon.AddOnGUID;
            addon.ArchitectureBitness = nArchitectureBitness;
            addon.AddRegKey(regParentKeyName.Name + "\\" + strAddOnCLSID, true);


            // In IE 7, an 0 value is added to the 'Flags' entry for add-ons that have not been used, i.e. 
            //      HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Ext\Stats\{6414512B-B978-451D-A0D8-FCFDF33E833C}\iexplore
            //                  Flags   REG_DWORD   0
            //                  Time   REG_BINARY   86,78,8e,45,5e,48,cb,4
            if (m_IEConfig.VersionInfo.FileMajorPart > 6)
            {
                // Only runs when the IE file major version is above 6; the iexplore subkey holds
                // that browser's statistics for this CLSID.
                RegistryKey nodeStatsForClsid = regParentKeyName.OpenSubKey(strAddOnCLSID + @"\iexplore");
                if (nodeStatsForClsid != null)
                {
                    // A missing Flags value reads as -1 and keeps the add-on; only an explicit 0
                    // discards it. For example, Flags 0 returns null, while Flags 4 or no Flags
                    // value continues.
                    int nFlag = (int) nodeStatsForClsid.GetValue("Flags", -1);
                    nodeStatsForClsid.Close();
                    if (nFlag == 0)
                    {
                        return null;
                    }
                }
            }


            // IsValid is set only once the statistics check has passed.
            addon.IsValid = true;

            if (addon.PopulateInformation() == true)
                return addon;

            return null;
        }




        /// <summary>
        /// Lists CLSIDs that have subkeys under HKCU Ext\Stats. Unless fIncludeAllAddOns is true, a
        /// CLSID is skipped if RegisteredAsIEAddOn finds it or if it is in the extension GUID list,
        /// so only CLSIDs that neither check recognises remain. Every returned add-on is marked as
        /// not registered, including registered ones when fIncludeAllAddOns is true.
        /// </summary>
        public List<AddOnDetails> GetAddOnsThatHaveBeenUsedByIE(int nArchitectureBitness, bool fIncludeAllAddOns)
        {
            List<AddOnDetails> listAddOns = new List<AddOnDetails>();

            // The Stats path is always built with bitness 32, independent of nArchitectureBitness,
            // which still drives the registration checks and the extension GUID list.
            string strRegKeyName = RegistryUtils.GetExtRegKeyName(32) + @"\Stats";

            List<string> listExtensionGUIDs = BuildListOfExtensionGUIDs(nArchitectureBitness);
            RegistryKey extStatsNode = Registry.CurrentUser.OpenSubKey(strRegKeyName);
            if (extStatsNode == null)
            {
                return listAddOns;
            }

            // Get the list of sub-keys for the node.
            foreach (string strSubKeyName in extStatsNode.GetSubKeyNames())
            {
                // The extension list holds lowercase strings, so the subkey name is lowercased
                // before lookup; for example, "{ABC}" matches a stored "{abc}".
                if (fIncludeAllAddOns == true ||
                    (RegisteredAsIEAddOn(strSubKeyName, nArchitectureBitness) == false &&
                    listExtensionGUIDs.IndexOf(strSubKeyName.ToLower(CultureInfo.InvariantCulture)) < 0))
                {
                    AddOnDetails addon = GetAddOnThatHasBeenUsedByIE(nArchitectureBitness, extStatsNode, strSubKeyName);
                    if (addon != null)
                    {
                        // Overrides the true value that the object may have carried.
                        addon.IsRegisteredAsAddOn = false;
                        listAddOns.Add(addon);
                    }
                }
            }
            extStatsNode.Close();

            return listAddOns;
        }




        /// <summary>
        /// Returns the lowercased names of the HKLM browser-extension subkeys plus the lowercased
        /// ClsidExtension and BandCLSID values inside them, so both extension GUIDs and the COM
        /// CLSIDs they point to can be matched. Each string appears once, and HKCU extensions are
        /// not read.
        /// </summary>
        private List<string> BuildListOfExtensionGUIDs(int nArchitectureBitness)
        {
            List<string> listExtensionGUIDs = new List<string>();

            string strRegKeyName = RegistryUtils.GetExtensionsRegKeyName(nArchitectureBitness);
            using (RegistryKey extensionsNode = Registry.LocalMachine.OpenSubKey(strRegKeyName))
            {
                if (extensionsNode != null)
                {
                    // Get the list of sub-keys for the node.
                    foreach (string strSubKeyName in extensionsNode.GetSubKeyNames())
                    {
                        // List.IndexOf is an ordinal, case-sensitive test, which works here
                        // because every stored entry is already lowercase.
                        if (listExtensionGUIDs.IndexOf(strSubKeyName.ToLower(CultureInfo.InvariantCulture)) < 0)
                        {
                            listExtensionGUIDs.Add(strSubKeyName.ToLower(CultureInfo.InvariantCulture));
                        }
                        // Get the list of values for the node.
                        RegistryKey subNode = extensionsNode.OpenSubKey(strSubKeyName);
                        try
                        {
                            if (subNode != null)
                            {
                                foreach (string strValueName in subNode.GetValueNames())
                                {
                                    if (strValueName.ToLower(CultureInfo.InvariantCulture) == "clsidextension" ||
                                        strValueName.ToLower(CultureInfo.InvariantCulture) == "bandclsid")
                                    {
                                        // The value's data is added as well, so the implementing
                                        // CLSID is recognised alongside the extension's own GUID.
                                        string strClsidOfAddon = (String)subNode.GetValue(strValueName, "");
                                        strClsidOfAddon = strClsidOfAddon.ToLower(CultureInfo.InvariantCulture);
                                        if (listExtensionGUIDs.IndexOf(strClsidOfAddon) < 0)
                                        {
                                            listExtensionGUIDs.Add(strClsidOfAddon);
                                        }
                                    }
                                }
                            }
                        }
                        finally
                        {
                            if (subNode != null)
                            {
                                // The finally block disposes the subkey whether or not enumeration
                                // throws; the outer using does the same for the Extensions key.
                                subNode.Dispose();
                            }
                        }
                    }

                }
            }

            return listExtensionGUIDs;
        }


        /// <summary>
        /// Returns true as soon as one check finds the CLSID: a BHO subkey under HKLM, an
        /// explorer-bar subkey under HKCU, a distribution-unit subkey under HKLM, or a value name
        /// under the HKLM Toolbar key. Subkey lookups rely on the registry's case-insensitive key
        /// names, and toolbar value names are compared after lowercasing both sides.
        /// </summary>
        public bool RegisteredAsIEAddOn(string strClsid, int nArchitectureBitness)
        {
            using (RegistryKey regKeyBho = Registry.LocalMachine.OpenSubKey(RegistryUtils.GetBHORegKeyName(nArchitectureBitness) + @"\" + strClsid))
            {
                if (regKeyBho != null)
                {
                    regKeyBho.Close();
                    return true;
                }
            }


            using (RegistryKey regExplorerBarSubKey = Registry.CurrentUser.OpenSubKey(RegistryUtils.GetExplorerBarsRegKeyName(nArchitectureBitness) + @"\" + strClsid))
            {
                if (regExplorerBarSubKey != null)
                {
                    regExplorerBarSubKey.Close();
                    return true;
                }
            }

            using (RegistryKey regDistributionUnitsSubKey = Registry.LocalMachine.OpenSubKey(RegistryUtils.GetDistributionUnitsRegKeyName(nArchitectureBitness) + @"\" + strClsid))
            {
                if (regDistributionUnitsSubKey != null)
                {
                    regDistributionUnitsSubKey.Close();
                    return true;
                }
            }


            // Toolbars are stored as value names, so the key is opened without the CLSID and its
            // value names are scanned.
            using (RegistryKey regToolbarSubKey = Registry.LocalMachine.OpenSubKey(RegistryUtils.GetToolbarRegKeyName(nArchitectureBitness)))
            { 
                if (regToolbarSubKey != null)
                {
                    // Get the list of values for the node.
                    foreach (string strValueName in regToolbarSubKey.GetValueNames())
                    {
                        if (strValueName.ToLower(CultureInfo.InvariantCulture) == strClsid.ToLower(CultureInfo.InvariantCulture))
                        {
                            regToolbarSubKey.Close();
                            return true;
                        }
                    }
                    regToolbarSubKey.Close();
                }
            }

            return false;
        }






		/// <summary>
		/// Populates the information of the given add-ons and appends them to the log.
		/// </summary>
		/// <param name="addons">List of AddOnDetails objects.</param>
		public void GetAddOnInformation(List<AddOnDetails> addons)
		{
			// The root "Add-ons" element is created on the first call only, so later calls append
			// to the same document.
			if (m_xmlDoc.DocumentElement == null)
			{
				m_xmlDoc.LoadXml("<?xml version=\"1.0\" ?>\n" + "<Add-ons>\n" +
								 "</Add-ons>\n");
			}

			foreach (AddOnDetails addon in addons)
			{
				// PopulateInformation runs again here, even for add-ons the scanners already
				// populated. Only add-ons for which it returns true reach the list and the XML,
				// which keeps both in the same order.
				if (addon.PopulateInformation() == true)
				{
					m_AddOnsToLog.Add(addon);
					AddAddOnInfoToXml(addon);
				}
			}
		}


		/// <summary>
		/// Appends the add-on to the XML log.
		/// </summary>
		/// <param name="addon">The AddOnDetails object.</param>
        private void AddAddOnInfoToXml(AddOnDetails addon)
        {
            // A null add-on is ignored without error.
            if (addon == null) return;

            XmlElement addOnNode = m_xmlDoc.CreateElement("Add-on");
            addOnNode.SetAttribute("Name", addon.Name);
            // AddOnTypes is the static table; it must contain this add-on's type or the indexer
            // throws.
            addOnNode.SetAttribute("AddOnType", AddOnTypes[addon.AddOnType]);
            addOnNode.SetAttribute("RegisteredAddOn", (addon.IsRegisteredAsAddOn == true) ? "TRUE" : "FALSE");
            addOnNode.SetAttribute("Clsid", addon.Clsid);
            addOnNode.SetAttribute("AddOnGUID", addon.AddOnGUID);
            addOnNode.SetAttribute("Enabled", (addon.Enabled == true) ? "TRUE" : "FALSE");
            addOnNode.SetAttribute("InstallDate", addon.InstallDate.ToString());
            addOnNode.SetAttribute("ModuleName", addon.ModuleName);


            // Add the usage node (i.e. what the add-on is doing: RunsWithoutPermission, DownloadedActiveX, PerUser, etc.
            foreach (string strUsage in addon.Usages)
            {
                // One Usage element per string, in the order that addon.Usages yields them.
                XmlNode usageNode = m_xmlDoc.CreateElement("Usage");
                usageNode.AppendChild(m_xmlDoc.CreateTextNode(strUsage));
                addOnNode.AppendChild(usageNode);
            }


            // Add the add-on information to the xml log.
            XmlNode importedRegistryDump = m_xmlDoc.ImportNode(addon.RegistryDumpAsXml.DocumentElement, true);
            // Nodes from the add-on's own XmlDocuments must be imported into m_xmlDoc before they
            // can be appended. The deep import copies whole subtrees, so later changes to the
            // add-on's documents do not reach this log.
            XmlNode importedFileInformation = m_xmlDoc.ImportNode(addon.FileInformationAsXml.DocumentElement, true);
            addOnNode.AppendChild(importedRegistryDump);
            addOnNode.AppendChild(importedFileInformation);

            // Appended last, so the root receives a fully built element.
            m_xmlDoc.DocumentElement.AppendChild(addOnNode);
        }


        /// <summary>
        /// Gets the logged add-on information and formats it into a string.
        /// </summary>
        private string GetAddOnInformationAsText()
        {
            // Returns null until GetAddOnInformation has created the XML root, even though the
            // text itself is built from m_AddOnsToLog rather than from the XML.
            if (m_xmlDoc == null || m_xmlDoc.DocumentElement == null)
            {
                return null;
            }

            StringBuilder sbInfo = new StringBuilder();

            foreach (AddOnDetails addon in m_AddOnsToLog)
            {
                string strName = addon.Name;
                string strAddOnType = AddOnTypes[addon.AddOnType];
                string strClsid = addon.Clsid;
                string strAddOnGUID = addon.AddOnGUID;
                string strRegisteredAddOn = (addon.IsRegisteredAsAddOn == true) ? "TRUE" : "FALSE";
                string strEnabled = (addon.Enabled == true) ? "TRUE" : "FALSE";
                string strInstallDate = addon.InstallDate.ToString();
                string strModuleName = addon.ModuleName;

                // This block uses "\n" line ends, while the AppendLine calls below add
                // Environment.NewLine.
                sbInfo.Append(
                    "------------------------------------------------------------\n" +
                    "Name            : " + strName + "\n" +
                    "AddOnType       : " + strAddOnType + "\n" +
                    "RegisteredAddOn : " + strRegisteredAddOn + "\n" +
                    "CLSID           : " + strClsid + "\n" +
                    "AddOnGUID       : " + strAddOnGUID + "\n" +
                    "Enabled         : " + strEnabled + "\n" +
                    "InstallDate     : " + strInstallDate + "\n" +
                    "ModuleName      : " + strModuleName + "\n" +
                    "------------------------------------------------------------\n\n"
                    );


                // Add the usage node (i.e. what the add-on is doing: RunsWithoutPermission, DownloadedActiveX, PerUser, etc.
                foreach (string strUsage in addon.Usages)
                {
                    // Usage lines follow the block, indented by two spaces.
                    sbInfo.AppendLine("  Usage = " + strUsage);
                }

                string strRegistryDump = addon.RegistryDumpAsText;
                // The registry dump and file information text come from the add-on and are passed
                // to GeneralUtils.InsertIndent with a two-space prefix.
                sbInfo.AppendLine(GeneralUtils.InsertIndent("  ", strRegistryDump));

                string strFileInfo = addon.FileInformationAsText;
                sbInfo.AppendLine(GeneralUtils.InsertIndent("  ", strFileInfo));

            }

            // Add-ons appear in the order in which they were logged.
            return sbInfo.ToString();
        }


    }
}
