/*
 * Builds the list of browser-related registry keys and a set of keys to leave out, then has
 * RegistryUtils read them into XML.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace IEDiagDLL.DataCollectors
{
    internal class DCRegistrySettings : DataCollector
    {
        private RegistryUtils m_regUtils;
        /// <summary>
        /// Rebuilt in each Execute, so keys are not listed twice across runs.
        /// </summary>
        private List<RegKeyDetails> m_regKeys;

        public DCRegistrySettings()
        {
            m_Guid           = new Guid("{47A4FD91-E0C6-46e3-986D-F1881B640E9A}");
            m_strName        = "Registry Settings";
            m_strDescription = @"Gather all IE registry settings";
        }

        internal override bool Init(IEConfig ieConfig)
        {
            m_IEConfig      = ieConfig;
            m_regUtils      = new RegistryUtils();
            m_regKeys       = new List<RegKeyDetails>();

            return true;
        }

        /// <summary>
        /// With bitness 64 the Wow6432Node segment is inserted. For example, HKEY_LOCAL_MACHINE
        /// gives HKEY_LOCAL_MACHINE\Software\Wow6432Node\Microsoft\Internet Explorer. Six keys are
        /// added per call.
        /// </summary>
        private void AddRegKeys(string strHive, int nArchitectureBitness)
        {
            string str64BitString = "";
            if (64 == nArchitectureBitness)
                str64BitString = "Wow6432Node\\";

            //HKLM_Software
            m_regKeys.Add(new RegKeyDetails(strHive + "\\Software\\" + str64BitString + "Microsoft\\Internet Explorer", true));
            m_regKeys.Add(new RegKeyDetails(strHive + @"\SOFTWARE\" + str64BitString + @"Microsoft\Code Store Database\Distribution Units", true));

            //HKLM_Software_currentVersion
            m_regKeys.Add(new RegKeyDetails(strHive + "\\Software\\" + str64BitString + "Microsoft\\Windows\\CurrentVersion\\Ext", true));
            m_regKeys.Add(new RegKeyDetails(strHive + "\\Software\\" + str64BitString + "Microsoft\\Windows\\CurrentVersion\\App Paths\\IExplore.exe", true));
            m_regKeys.Add(new RegKeyDetails(strHive + "\\Software\\" + str64BitString + "Microsoft\\Windows\\CurrentVersion\\Internet Settings", true));
            m_regKeys.Add(new RegKeyDetails(strHive + "\\Software\\" + str64BitString + "Microsoft\\Windows\\CurrentVersion\\Explorer\\Browser Helper Objects", true));
        }

        internal override bool Execute()
        {
            // A new helper per run also gives a new ExcludedKeys collection to fill below.
            m_regUtils = new RegistryUtils();
            m_regKeys  = new List<RegKeyDetails>();

            // Get the HLM keys
            AddRegKeys(@"HKEY_LOCAL_MACHINE", 32);

            // Get the HCU keys
            AddRegKeys(@"HKEY_CURRENT_USER", 32);

            // On 64-bit systems the Wow6432Node copies of the same keys are added for both hives.
            if (64 == m_IEConfig.ArchitectureBitness)
            {
                // Get the HLM keys
                AddRegKeys(@"HKEY_LOCAL_MACHINE", 64);

                // Get the HCU keys
                AddRegKeys(@"HKEY_CURRENT_USER", 64);
            }

            //HKU_.Default
            m_regKeys.Add(new RegKeyDetails("HKEY_USERS\\.DEFAULT\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", true));

            //HKU_CLASSES_ROOT
            m_regKeys.Add(new RegKeyDetails("HKEY_CLASSES_ROOT\\PROTOCOLS", true));

            // Get the rest of the keys
            //HCU_currentVersion
            m_regKeys.Add(new RegKeyDetails(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders", true));


            // Removed Excluded Keys so NOHEX aren't shown in log
            m_regUtils.ExcludedKeys.Add(new RegKeyDetails(@"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\International\CodePointToFontMap", false)); // exclude this because it's too big and most of it is nohex
            m_regUtils.ExcludedKeys.Add(new RegKeyDetails(@"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\Security\AntiPhishing\B3BB5BBA-E7D5-40AB-A041-A5B1C0B26C8F\UserFile", false));
            m_regUtils.ExcludedKeys.Add(new RegKeyDetails(@"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\TypedURLs", true));

            // The Wow6432Node exclusions are added only when those keys were also queued for
            // reading.
            if (64 == m_IEConfig.ArchitectureBitness)
            {
                m_regUtils.ExcludedKeys.Add(new RegKeyDetails(@"HKEY_CURRENT_USER\Software\Wow6432Node\Microsoft\Internet Explorer\International\CodePointToFontMap", false)); // exclude this because it's too big and most of it is nohex
                m_regUtils.ExcludedKeys.Add(new RegKeyDetails(@"HKEY_CURRENT_USER\Software\Wow6432Node\Microsoft\Internet Explorer\Security\AntiPhishing", false));
                m_regUtils.ExcludedKeys.Add(new RegKeyDetails(@"HKEY_CURRENT_USER\Software\Wow6432Node\Microsoft\Internet Explorer\TypedURLs", true));
            }

            // Runs after both lists are complete, so every exclusion is registered before the
            // read.
            m_regUtils.ReadRegistryKeysToStrings(m_regKeys);
            return true;
        }

        internal override bool CleanUp()
        {
            return true;
        }

        internal override IEDiagLogSectionType[] GetLogSectionTypesAvailable()
        {
            IEDiagLogSectionType[] res = {IEDiagLogSectionType.Data};
            return res;
        }

        internal override XmlDocument GetLogSectionAsXml(IEDiagLogSectionType logSectionType)
        {
            switch (logSectionType)
            {
                case IEDiagLogSectionType.Data:
                    return m_regUtils.RegistryDumpAsXml;

                default:
                    return base.GetLogSectionAsXml(logSectionType);
            }
        }
    }
}
