using System;
using Microsoft.Win32;
using System.Management;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace IEDiagDLL
{

    /// <summary>
    /// Collects registry keys and file details for one COM add-on, a Browser Helper Object or an
    /// ActiveX control, identified by its CLSID and, when wrapped, a separate add-on GUID. Most
    /// lookups try both.
    /// </summary>
    class AddOnDetails
    {
        // Private objects that can be obtained as properties from the appropriate methods.

        // Is this add-on valid?
        private bool m_IsValid;
        // Did populate the details for this control. 
        private bool m_populated;
        // Is it registered as a Browser Helper Object or ActiveX?
        private bool m_fRegisteredAsAddOn;
        // CLSID of the add-on.
        private string m_clsid;
        // Add-on GUID (different than CLSID if the add-on is wrapped.
        private string m_AddOnGUID;
        // Name of the Browser Helper Object or ActiveX control.
        private string m_name;
        // Has this control been enabled?
        private bool m_fEnabled;
        // Has IE used this add-on?
        private bool m_fHasBeenUsedByIE;
        // Is this an ActiveX control or Browser Helper Object?
        private ADDON_TYPES m_AddOnType;

        // Indicates when the addon was installed. The data is obtained by looking at the
        // addon(dll)'s creation date.
        private DateTime m_dtInstallDate;

        // The name of the DLL/EXE that will be loaded by the add-on.
        private string m_strModuleName;
        // The full path name to the DLL/EXE that will be loaded by the add-on.
        private string m_strModuleNameFullPath;
        // Architecture(32bit, 64bit) used by this addon for installation.
        private int m_nArchitectureBitness;
        // IE Configuration on this machine
        private IEConfig m_IEConfig;

        // If not yet populated, the class looks for all the usage types of the control.
        private List<string> m_Usages;

        // List of registry paths that will be dumped. This list is passed into m_regUtils.
        private List<RegKeyDetails> m_regKeys;
        // List of files that will be dumped. This list is passed into m_fileUtils
        private List<FileDetails> m_files;

        // This class will dump registry and file details. 
        private RegistryUtils m_regUtils;
        private FileUtils m_fileUtils;

        // Public properties

        public bool IsValid
        {
            get { return m_IsValid; }
            set { m_IsValid = value; }
        }

        public bool IsRegisteredAsAddOn
        {
            get { return m_fRegisteredAsAddOn; }
            set { m_fRegisteredAsAddOn = value; }
        }
        public string Clsid
        {
            get { return m_clsid; }
            set { m_clsid = value; }
        }

        public string AddOnGUID
        {
            get { return m_AddOnGUID; }
            set { m_AddOnGUID = value; }
        }

        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public bool Enabled
        {
            get { return m_fEnabled; }
            set { m_fEnabled = value; }
        }

        public ADDON_TYPES AddOnType
        {
            get { return m_AddOnType; }
            set { m_AddOnType = value; }
        }

        public DateTime InstallDate
        {
            get { return m_dtInstallDate; }
            set { m_dtInstallDate = value; }
        }

        public string ModuleName
        {
            get { return m_strModuleName; }
            set { m_strModuleName = value; }
        }

        public string ModuleNameFullPath
        {
            get { return m_strModuleNameFullPath; }
            set { m_strModuleNameFullPath = value; }
        }

        public int ArchitectureBitness
        {
            get { return m_nArchitectureBitness; }
            set { m_nArchitectureBitness = value; }
        }

        public List<string> Usages
        {
            // A copy is returned, so callers cannot change the internal usage list.
            get { return new List<string>(m_Usages); }
        }

        /// <summary>
        /// Returns the registry values dumped by m_regUtils
        /// </summary>
        public XmlDocument RegistryDumpAsXml
        {
            // This is only filled after PopulateInformation has run ReadRegistryKeysToStrings.
            get { return m_regUtils.RegistryDumpAsXml; }
        }

        /// <summary>
        /// Returns the file details dumped by m_fileUtils.
        /// </summary>
        public XmlDocument FileInformationAsXml
        {
            get { return m_fileUtils.FileInformationAsXml; }
        }

        /// <summary>
        /// Returns the registry values dumped by m_regUtils
        /// </summary>
        public string RegistryDumpAsText
        {
            get { return m_regUtils.RegistryDumpAsText; }
        }

        /// <summary>
        /// Returns the file details dumped by m_fileUtils.
        /// </summary>
        public string FileInformationAsText
        {
            get { return m_fileUtils.FileInformationAsText; }
        }

        //
        // Initialize with the IE Configuration on this machine and
        // initialize all internal objects.
        //
        public AddOnDetails(IEConfig IEConfig)
        {
            m_IsValid = false;
            m_populated = false;
            m_fRegisteredAsAddOn = false;
            m_clsid = "";
            m_AddOnGUID = "";
            m_name = "";
            // Is the add-on enabled or disabled ?
            m_fEnabled = true;
            // Has IE used it ?
            m_fHasBeenUsedByIE = false;
            // When was this add-on installed ?
            m_dtInstallDate = new DateTime(0);
            // Who is the add-on module and where is it located ?
            m_strModuleName = "";
            m_strModuleNameFullPath = "";
            // did not find the module so did not determine bitness
            m_nArchitectureBitness = 32;
            // How has the add-on been installed or used?
            m_Usages = new List<string>();

            // Values passed into m_regUtils
            m_regKeys = new List<RegKeyDetails>();
            // Values passed into m_fileUtils
            m_files = new List<FileDetails>();

            // Registry and File Util classes that will dump usefule information.
            m_regUtils = new RegistryUtils();
            m_fileUtils = new FileUtils();
            m_IEConfig = IEConfig;
        }

        /// <summary>
        /// The key is only recorded here. It is read later by PopulateInformation. This always
        /// returns true.
        /// </summary>
        public bool AddRegKey(string regKey, bool fDumpAll)
        {
            m_regKeys.Add(new RegKeyDetails(regKey, fDumpAll));
            return true;
        }

        public bool AddFile(string filename)
        {
            m_files.Add(new FileDetails(filename));
            return true;
        }

        /// <summary>
        /// Checks whether two AddOnDetails correspond to the same add-on
        /// </summary>
        /// <param name="otherAddOn">The Add-on with which to merge</param>
        /// <returns>true if both AddOns have the same CLSID and can be merged</returns>
        public bool MergeWith(AddOnDetails otherAddOn)
        {
            // Only the CLSIDs are compared, with ordinal, case-sensitive equality. Nothing is
            // actually merged.
            if (otherAddOn.m_clsid != m_clsid)
            {
                return false;
            }
            return true;
        }

        public bool AddOnEnabledState()
        {
            // When the per-user Ext\Settings key is absent, the add-on counts as enabled.
            RegistryKey regSettingsCU = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Ext\Settings");
            if (regSettingsCU == null)
            {
                return true;
            }

            foreach (string settingsSubkey in regSettingsCU.GetSubKeyNames())
            {
                // Found two helper object CLSIDs that match one of my entries
                if (String.Compare(settingsSubkey, m_clsid.ToUpper(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase) ==0
                    || (String.Compare(settingsSubkey, m_AddOnGUID.ToUpper(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase) == 0))
                {
                    RegistryKey regFlagsKey = regSettingsCU.OpenSubKey(settingsSubkey);
                    // Bit 0x1 of Flags marks the add-on as disabled for the current user. A
                    // missing Flags value reads as 0, which means enabled.
                    int flags = (int)regFlagsKey.GetValue("Flags", 0);
                    // Add-on is disabled for this user
                    if ((flags & 0x00000001) == 0x00000001)
                    {
                        regFlagsKey.Close();
                        regSettingsCU.Close();
                        return false;
                    }
                    regFlagsKey.Close();
                }
            }
            regSettingsCU.Close();
            return true;
        }

        public bool HasAddOnBeenUsedByIE()
        {
            bool hasBeenUsed = false;
            // A Stats key existing under either the CLSID or the GUID counts as use. Each one
            // found is also queued for a full dump.
            RegistryKey regStats = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Ext\Stats\" + m_clsid);
            if (regStats != null)
            {
                m_regKeys.Add(new RegKeyDetails(regStats.Name, true));
                regStats.Close();
                hasBeenUsed = true;
            }

            // The GUID is only probed when it differs from the CLSID, ignoring case, so the same
            // key is not queued twice.
            if (m_clsid.ToLower(CultureInfo.InvariantCulture) != m_AddOnGUID.ToLower(CultureInfo.InvariantCulture))
            {
                regStats = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Ext\Stats\" + m_AddOnGUID);
                if (regStats != null)
                {
                    m_regKeys.Add(new RegKeyDetails(regStats.Name, true));
                    regStats.Close();
                    hasBeenUsed = true;
                }
            }
            return hasBeenUsed;
        }

        public bool AddOnRunsWithoutPermission(int nArchitectureBitness)
        {
            // This looks under the HKLM PreApproved list for the given bitness. The CLSID is tried
            // first, then the GUID, and the first hit is queued for dumping.
            RegistryKey regPreApprovedComponents = Registry.LocalMachine.OpenSubKey(RegistryUtils.GetExtRegKeyName(nArchitectureBitness) + @"\PreApproved\" + m_clsid);
            if (regPreApprovedComponents != null)
            {
                m_regKeys.Add(new RegKeyDetails(regPreApprovedComponents.Name, true));
                regPreApprovedComponents.Close();
                return true;
            }

            regPreApprovedComponents = Registry.LocalMachine.OpenSubKey(RegistryUtils.GetExtRegKeyName(nArchitectureBitness) + @"\PreApproved\" + m_AddOnGUID);
            if (regPreApprovedComponents != null)
            {
                m_regKeys.Add(new RegKeyDetails(regPreApprovedComponents.Name, true));
                regPreApprovedComponents.Close();
                return true;
            }
            
            return false;
        }

        public bool DownloadedActiveXControl()
        {
            // A Code Store Distribution Units entry under the CLSID or GUID marks the control as
            // downloaded.
            RegistryKey regCodeStore = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Code Store Database\Distribution Units\" + m_clsid);
            if (regCodeStore != null)
            {
                m_regKeys.Add(new RegKeyDetails(regCodeStore.Name, true));
                regCodeStore.Close();
                return true;
            }

            regCodeStore = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Code Store Database\Distribution Units\" + m_AddOnGUID);
            if (regCodeStore != null)
            {
                m_regKeys.Add(new RegKeyDetails(regCodeStore.Name, true));
                regCodeStore.Close();
                return true;
            }
            return false;
        }

        /// <summary>
        /// ActiveX Controls return true if they are only registered for a user but not for everyone.
        /// They are then said to have per-user scope and will only work for that one user.
        /// </summary>
        /// <param name="nArchitectureBitness"></param>
        /// <returns></returns>
        public bool ControlIsPerUser(int nArchitectureBitness)
        {
            RegistryKey regCUCLSID = Registry.CurrentUser.OpenSubKey(RegistryUtils.GetClassesClsidKeyName(nArchitectureBitness) + @"\" + m_clsid);
            RegistryKey regLocalClsid = Registry.LocalMachine.OpenSubKey(RegistryUtils.GetClassesClsidKeyName(nArchitectureBitness) + @"\" + m_clsid);
            if (regCUCLSID != null) regCUCLSID.Close();
            if (regLocalClsid != null) regLocalClsid.Close();
            // The control is per-user only when the CLSID is registered under HKCU and not under
            // HKLM. Registration in both counts as machine-wide.
            if (regLocalClsid == null && regCUCLSID !=null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Populates all the details about the Addon.
        /// </summary>
        /// <returns></returns>
        public bool PopulateInformation()
        {
            // Nothing is read unless the add-on was marked valid. The second call on a populated
            // instance returns true without reading the registry again.
            if (!m_IsValid)
            {
                return false;
            }
            // already populated. Do nothing.
            if (m_populated)
            {
                return true;
            }
            try
            {
                // The CLSID key for the add-on stores the information required to find the module.
                RegistryKey regCLSID = Registry.ClassesRoot.OpenSubKey(RegistryUtils.GetCLSIDRegKeyName(m_nArchitectureBitness) + "\\" + m_clsid);
                if (regCLSID != null)
                {
                    AddRegKey(Registry.ClassesRoot.Name + "\\" + RegistryUtils.GetCLSIDRegKeyName(m_nArchitectureBitness) + "\\" + m_clsid, true);
                    // get name from the ProgId subkey
                    using (RegistryKey regProgId = regCLSID.OpenSubKey("ProgID"))
                    {
                        if (regProgId != null)
                        {
                            String strProgId = (String)regProgId.GetValue("");
                            // For 64-bit, the ProgID path gets a Wow6432Node segment.
                            m_regKeys.Add(new RegKeyDetails(Registry.ClassesRoot.Name + "\\" + (m_nArchitectureBitness == 64 ? "Wow6432Node\\" : "") + strProgId, 
                                                            true));
                            regProgId.Close();
                        }
                    }

                    // get name from the VersionIndependentProgID subkey
                    using (RegistryKey regVerIndProgId = regCLSID.OpenSubKey("VersionIndependentProgID"))
                    {
                        if (regVerIndProgId != null)
                        {
                            String strVerIndProgId = (String)regVerIndProgId.GetValue("");
                            m_regKeys.Add(new RegKeyDetails(Registry.ClassesRoot.Name + "\\" + (m_nArchitectureBitness == 64 ? "Wow6432Node\\" : "") + strVerIndProgId, 
                                                            true));
                            regVerIndProgId.Close();
                        }
                    }

                    // You want to find the subkeys under the subkey such as InprocHandler32, InprocServer
                    // and so on under the subkey named with our CLSID
                    // We are interested mainly in the modules referred by InprocServer32 and ModuleNameFullPath.

                    // make sure we found a name for this add-on;
                    // otherwise this add-on will appear in the list with an empty name
                    // and no way to identify which add-on this is.
                    if (m_name.Length == 0)
                    {
                        // Falls back to the name stored under the CLSID entry, so the add-on is
                        // not listed without a name.
                        m_name = RegistryUtils.GetNameFromCLSIDEntry(m_nArchitectureBitness, m_clsid);
                    }

                    // This is because "&" indicates that the next letter will be underlined
                    // Remove it, because we dont want it.
                    m_name = m_name.Replace("&", "");

                    // Under the CLSID of the add-on look for the InprocServer32 key
                    using (RegistryKey regInprocServer = regCLSID.OpenSubKey("InprocServer32"))
                    {
                        if (regInprocServer != null)
                        {
                            string file = regInprocServer.GetValue("", "").ToString();
                            if (file != "")
                            {
                                // InprocServer32 paths may contain variables such as %SystemRoot%,
                                // so they are expanded before use as a file path.
                                m_strModuleNameFullPath = Environment.ExpandEnvironmentVariables(file);
                            }
                        }
                    }

                    // Look for the TreatAs subkey
                    // This value can either be a default, auto or manual(set by the user in the reg)
                    // In Treat As emulation, a class identified by one CLSID emulates another class identified by another CLSID.
                    // This is also popularly known as FACTORY class and can be used to redirect a class.
                    string strTreatAsValue = "";
                    using (RegistryKey regTreatAs = regCLSID.OpenSubKey("TreatAs"))
                    {
                        if (regTreatAs != null)
                        {
                            strTreatAsValue = regTreatAs.GetValue("", "").ToString();
                            if (strTreatAsValue != "")
                            {
                                AddRegKey(Registry.ClassesRoot.Name + "\\" + RegistryUtils.GetCLSIDRegKeyName(m_nArchitectureBitness) + "\\" + strTreatAsValue, true);
                            }
                        }
                    }


                    // Look for autotreatas subkey. the refer the CLSID of the
                    // factory COM object which is emulated by this OBJECT.
                    // In Auto-TreatAs emulation, a class emulates other classes for which it can dynamically discover the emulating object.
                    // This is popularly known as dynamic re-direction.
                    string strAutoTreatAsValue = "";
                    using (RegistryKey regAutoTreatAs = regCLSID.OpenSubKey("AutoTreatAs"))
                    {
                        if (regAutoTreatAs != null)
                        {
                            strAutoTreatAsValue = regAutoTreatAs.GetValue("", "").ToString();
                            if (strAutoTreatAsValue != "")
                            {
                                // When AutoTreatAs names the same CLSID as TreatAs, compared
                                // case-insensitively, it is skipped so that key is not queued
                                // twice.
                                if (strTreatAsValue.ToLower(CultureInfo.InvariantCulture) != strAutoTreatAsValue.ToLower(CultureInfo.InvariantCulture))
                                {
                                    AddRegKey(Registry.ClassesRoot.Name + "\\" + RegistryUtils.GetCLSIDRegKeyName(m_nArchitectureBitness) + "\\" + strAutoTreatAsValue, true);
                                }
                            }
                        }
                    }

                    regCLSID.Close();
                }

                if (m_strModuleNameFullPath.Length > 0)
                {
                    // Remove the double quotes, else the CreateFile would fail.
                    m_strModuleNameFullPath = m_strModuleNameFullPath.Replace("\"", "");
                    // Add file to the list of files that need to get dumped.
                    m_files.Add(new FileDetails(m_strModuleNameFullPath));

                    // Get Module name from the full path.
                    String[] path = m_strModuleNameFullPath.Split(new char[] { '\\' });

                    // A path with no backslash is already the module name. Otherwise the last
                    // segment is used; for example, C:\x\y.dll gives y.dll.
                    if (1 == path.Length)
                    {
                        m_strModuleName = path[0];
                    }
                    else
                    {
                        m_strModuleName = path[path.Length - 1];
                    }

                    // Get when this file was created to get installation time.
                    DateTime creationTime;
                    // For a missing file, GetCreationTime returns a fixed early date rather than
                    // throwing. The comparison keeps only the later of that and the current value.
                    creationTime = System.IO.File.GetCreationTime(m_strModuleNameFullPath);
                    if (creationTime.CompareTo(m_dtInstallDate) > 0)
                    {
                        m_dtInstallDate = creationTime;
                    }
                }

                string strExtRegKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Ext\Settings\" + m_clsid;
                using (RegistryKey regExtKeyCU = Registry.CurrentUser.OpenSubKey(strExtRegKeyPath))
                {
                    if (regExtKeyCU != null)
                    {
                        AddRegKey(Registry.CurrentUser.Name + "\\" + strExtRegKeyPath, true);
                    }
                }
                // The GUID settings key is only queued when it differs from the CLSID, compared
                // case-insensitively.
                if (m_clsid.ToLower(CultureInfo.InvariantCulture) != m_AddOnGUID.ToLower(CultureInfo.InvariantCulture))
                {
                    strExtRegKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Ext\Settings\" + m_AddOnGUID;
                    using (RegistryKey regExtGUIDKeyCU = Registry.CurrentUser.OpenSubKey(strExtRegKeyPath))
                    {
                        if (regExtGUIDKeyCU != null)
                        {
                            AddRegKey(Registry.CurrentUser.Name + "\\" + strExtRegKeyPath, true);
                        }
                    }
                }

                //
                // Has the add-on been previously used by IE?
                //
                m_fHasBeenUsedByIE = HasAddOnBeenUsedByIE();
                if (m_fHasBeenUsedByIE)
                {
                    m_Usages.Add(AddOnUtils.UsageTypes[AddOnUtils.USAGE_TYPES.HasBeenUsedByIE]);
                }

                //
                // Does the default installation allow this add-on to on without
                // any user permission?
                //
                if (AddOnRunsWithoutPermission( ArchitectureBitness))
                {
                    m_Usages.Add(AddOnUtils.UsageTypes[AddOnUtils.USAGE_TYPES.RunsWithoutPermission]
                    );
                }

                //
                //Does the add-on have any availability in the Code Store database?
                //The ability of an active content component to remember its version number allows

                // Internet Explorer to check for a software update to the component. Utilizing a Distribution unit 
                // that describes the version, codebase, and other properties of the active content component will enable Microsoft Code Store to remember the version number.

                // This is done by looking under the key HKLM\Software\Microsoft \Code Store Database\Distribution Units\< CLSID or GUID>
                //
                if (DownloadedActiveXControl())
                {
                    m_Usages.Add(AddOnUtils.UsageTypes[AddOnUtils.USAGE_TYPES.DownloadedActiveX]);
                }

                //Is the Activex Control registered for current user only?
                if (ControlIsPerUser(ArchitectureBitness))
                {
                    m_Usages.Add(AddOnUtils.UsageTypes[AddOnUtils.USAGE_TYPES.PerUser]);
                }
                //
                // Is this add-on enabled or disabled ?
                //
                m_fEnabled = AddOnEnabledState();

                // Read the registry keys and file details corresponding to this add-on.
                m_regUtils.ReadRegistryKeysToStrings(m_regKeys);
                m_fileUtils.GetFileDetails(m_files);

                // The instance is marked populated only on full success. After an exception a
                // retry runs every step again and may queue the same keys twice.
                m_populated = true;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
