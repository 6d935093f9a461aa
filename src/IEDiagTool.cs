/*
 * Gives every tool the identity fields the engine copies into details objects, an enabled flag
 * that starts true, and virtual steps that do nothing and report success. The engine calls Init
 * and then Execute, Stop or CleanUp. When building the log it calls GetLogSectionTypesAvailable
 * with GetLogSectionAsXml, and reads ExternalFiles after a successful run or stop.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace IEDiagDLL
{
    internal class IEDiagTool
    {
        protected IEDiagToolType m_toolType;
        protected Guid m_Guid;
        protected string m_strName;
        protected bool m_bIsHidden;
        protected string m_strDescription;
        protected IEConfig m_IEConfig;
        protected bool m_fEnabled;

        /// <summary>
        /// The engine subscribes only to tools whose Init succeeded; StatusUpdate raises nothing
        /// when there are no subscribers.
        /// </summary>
        internal event EventHandler<IEDiagToolStatusUpdate> ToolStatusUpdate;

        protected void StatusUpdate(string strStatus)
        {
            if (this.ToolStatusUpdate != null)
                this.ToolStatusUpdate(this, new IEDiagToolStatusUpdate(strStatus));
        }

        internal bool Enabled
        {
            get { return m_fEnabled; }
        }

        protected IEDiagTool()
        {
            m_fEnabled = true;
        }
        internal virtual bool Init(IEConfig ieConfig)
        {
            m_IEConfig = ieConfig;
            return true;
        }

        internal virtual bool Execute()
        {
            return true;
        }

        internal virtual bool Stop()
        {
            return true;
        }

        internal virtual bool CleanUp()
        {
            return true;
        }

        internal virtual IEDiagLogSectionType[] GetLogSectionTypesAvailable()
        {
            // Returns one entry holding the enum's default value. With the null from
            // GetLogSectionAsXml below, a tool that overrides neither adds nothing to the log.
            return new IEDiagLogSectionType[1];
        }

        internal virtual XmlDocument GetLogSectionAsXml(IEDiagLogSectionType logSectionType)
        {
            return null;
        }

        internal virtual IEnumerable<FileInfo> ExternalFiles
        {
            get { return new List<FileInfo>(); }
        }

        internal IEDiagToolType ToolType
        {
            get { return this.m_toolType; }
        }

        internal Guid ID
        {
            get { return this.m_Guid; }
        }

        internal string Name
        {
            get { return this.m_strName; }
        }

        internal bool IsHidden
        {
            get { return this.m_bIsHidden; }
        }

        internal string Description
        {
            get { return this.m_strDescription; }
        }

    }
}
