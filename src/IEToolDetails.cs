/*
 * Descriptors the engine hands to callers in place of the tool objects. Each carries the tool's
 * ID, name, description, hidden flag and type, and the engine later uses the ID and type to find
 * the tool again. The subclasses only mark which kind of tool a descriptor came from, and the
 * troubleshooter one adds a wizard page count.
 */
using System;

namespace IEDiagDLL
{
    /// <summary>
    /// There is no Equals or GetHashCode override, so the engine's exception dictionary treats each
    /// instance as its own key.
    /// </summary>
    internal class IEToolDetails
    {
        private Guid m_Guid;
        private string m_strToolName;
        private string m_strDescription;
        private bool m_bIsHidden;
        private IEDiagToolType m_ToolType;

        public IEToolDetails(Guid guid, string strToolName, string strDescription, bool bIsHidden, IEDiagToolType ToolType)
        {
            m_Guid = guid;
            m_strToolName = strToolName;
            m_strDescription = strDescription;
            m_ToolType = ToolType;
            m_bIsHidden = bIsHidden;
        }

        /// <summary>
        /// Settable, so changing ID or ToolType on a descriptor changes which tool RunIEDiagTool
        /// looks up, or makes the lookup fail.
        /// </summary>
        public Guid ID
        {
            get { return m_Guid; }
            set { m_Guid = value; }
        }

        public string Name
        {
            get { return m_strToolName; }
            set { m_strToolName = value; }
        }

        public string Description
        {
            get { return m_strDescription; }
            set { m_strDescription = value; }
        }

        public bool IsHidden
        {
            get { return m_bIsHidden; }
            set { m_bIsHidden = value; }
        }

        public IEDiagToolType ToolType
        {
            get { return m_ToolType; }
            set { m_ToolType = value; }
        }
    }

    internal class DataCollectorDetails : IEToolDetails
    {
        public DataCollectorDetails(Guid guidID, string strName, string strDescription, bool bIsHidden, IEDiagToolType ToolType)
            : base(guidID, strName, strDescription, bIsHidden, ToolType)
        {
        }
    }

    internal class TroubleShooterDetails : IEToolDetails
    {
        /// <summary>
        /// Always 1 for descriptors built by IEDiagEngine.Initialize.
        /// </summary>
        private int m_NumWizardPages;

        public TroubleShooterDetails(int nNumWizardPages, Guid guidID, string strName, string strDescription, bool bIsHidden, IEDiagToolType ToolType)
            : base(guidID, strName, strDescription, bIsHidden, ToolType)
        {
            m_NumWizardPages = nNumWizardPages;
        }

        public int NumWizardPages
        {
            get { return m_NumWizardPages; }
        }
    }

    internal class MechanicDetails : IEToolDetails
    {
        public MechanicDetails(Guid guidID, string strName, string strDescription, bool bIsHidden, IEDiagToolType ToolType)
            : base(guidID, strName, strDescription, bIsHidden, ToolType) 
        {
        }
    }

    internal class CaptureDetails : IEToolDetails
    {
        public CaptureDetails(Guid guidID, string strName, string strDescription, bool bIsHidden, IEDiagToolType ToolType)
            : base(guidID, strName, strDescription, bIsHidden, ToolType)
        {
        }
    }
}
