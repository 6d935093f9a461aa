/*
 * Enumerates browser add-ons by category through AddOnUtils, then has the same instance fill in
 * their details and build the XML. Execute always reads the 32-bit locations and adds the 64-bit
 * ones when the configured architecture is 64-bit. GetLogSectionAsXml reads the XML from the
 * instance created in the latest Execute, so the section is meaningful only after Execute.
 */
using System;
using System.Collections.Generic;
using System.Resources;
using System.Xml;

namespace IEDiagDLL.DataCollectors
{
    internal class DCAddOns : DataCollector
    {
        private AddOnUtils                   m_addOnUtils;
        /// <summary>
        /// Combined list from every category and bitness, passed whole to GetAddOnInformation.
        /// </summary>
        private List<AddOnDetails>           m_addOns;

        public DCAddOns()
        {
            m_Guid        = new Guid("{4BBF74D3-3B90-474e-B746-720D5766F67D}");
            m_strName        = "Add-ons Enumerator";
            m_strDescription = @"Gather information about all IE add-ons";
        }

        internal override bool Init(IEConfig ieConfig)
        {
            m_IEConfig          = ieConfig;
            m_addOnUtils        = new AddOnUtils(m_IEConfig);
            m_addOns            = new List<AddOnDetails>();

            return true;
        }

        internal override bool Execute()
        {
            // A new helper and list each run, so add-ons from an earlier run are not repeated.
            m_addOnUtils       = new AddOnUtils(m_IEConfig);
            m_addOns            = new List<AddOnDetails>();

            //get 32-bit add-ons

            m_addOns.AddRange(m_addOnUtils.GetDownloadedActiveXControls(32));
            m_addOns.AddRange(m_addOnUtils.GetToolbars(32));
            m_addOns.AddRange(m_addOnUtils.GetExplorerBars(32));
            m_addOns.AddRange(m_addOnUtils.GetBrowserHelperObjects(32));
            m_addOns.AddRange(m_addOnUtils.GetInternetExplorerExtensions(32));
            m_addOns.AddRange(m_addOnUtils.GetAddOnsThatHaveBeenUsedByIE(32, false));
            m_addOns.AddRange(m_addOnUtils.GetPhoenixBitControls(32));

            // On a 64-bit system the same seven categories are read again with bitness 64, so both
            // sets end up in one list.
            if (m_IEConfig.ArchitectureBitness == 64)
            {
                //get 64-bit add-ons
                m_addOns.AddRange(m_addOnUtils.GetDownloadedActiveXControls(64));
                m_addOns.AddRange(m_addOnUtils.GetToolbars(64));
                m_addOns.AddRange(m_addOnUtils.GetExplorerBars(64));
                m_addOns.AddRange(m_addOnUtils.GetBrowserHelperObjects(64));
                m_addOns.AddRange(m_addOnUtils.GetInternetExplorerExtensions(64));
                m_addOns.AddRange(m_addOnUtils.GetAddOnsThatHaveBeenUsedByIE(64, false));
                m_addOns.AddRange(m_addOnUtils.GetPhoenixBitControls(64));
            }

            // Must follow all the AddRange calls, because it works on the finished list.
            m_addOnUtils.GetAddOnInformation(m_addOns);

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
                    return m_addOnUtils.AddOnInformationAsXml;

                default:
                    return base.GetLogSectionAsXml(logSectionType);
            }

        }
    }
}
