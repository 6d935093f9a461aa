/*
 * Defines a mechanic tool that is disabled by default; Init only stores the configuration, and
 * Execute and CleanUp do nothing but report success.
 */
using System;

namespace IEDiagDLL
{
    class MechAdvRegTweaks : Mechanic
    {
        public MechAdvRegTweaks()
        {
            m_Guid = new Guid("{47495205-E8FD-4634-9E0B-2D374B0B21C2}");
            m_strName = "Advanced Registry Tweaks";
            m_strDescription = "Enables setting of advanced IE registry settings";
            m_fEnabled = false;
        }

        internal override bool Init(IEConfig ieConfig)
        {
            m_IEConfig = ieConfig;

            return true;
        }

        internal override bool Execute()
        {
            return true;
        }

        internal override bool CleanUp()
        {
            return true;
        }
    }
}
