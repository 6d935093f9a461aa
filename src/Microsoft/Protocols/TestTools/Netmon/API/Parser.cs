using System;
using System.Runtime.InteropServices;

namespace Microsoft.Protocols.TestTools.Netmon.API
{
#pragma warning disable 1591
#pragma warning disable 1570

    #region delegate definations
    /// <summary>
    /// Called multiple times during the parsing.
    /// </summary>
    /// <param name="pCallerContext">IN: The pointer to caller context.</param>
    /// <param name="ulStatusCode">IN: The status code for this event.</param>
    /// <param name="lpDescription">IN: The message for this event.</param>
    /// <param name="ulType">IN: The type of this operation.</param>
    public delegate void ParserCallbackDelegate(IntPtr pCallerContext, uint ulStatusCode, [MarshalAs(UnmanagedType.LPWStr)] String lpDescription, NmCallbackMsgType ulType);
    #endregion

    #region constant and enum definations

    #endregion

    #region structure definations
    #endregion

#pragma warning restore 1591
#pragma warning restore 1570
}
