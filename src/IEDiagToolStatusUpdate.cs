/*
 * Event arguments carrying one status string from a tool to the engine, which appends it to its
 * own last status.
 */
using System;

namespace IEDiagDLL
{
    internal class IEDiagToolStatusUpdate : System.EventArgs
    {
        private string m_strStatusText;

        public IEDiagToolStatusUpdate(string strStatus)
        {
            this.m_strStatusText = strStatus;
        }

        public string Status
        {
            get
            {
                return this.m_strStatusText;
            }
        }
    }
}
