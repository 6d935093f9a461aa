#region Using directive

using System;

#endregion

namespace Microsoft.Protocols.TestTools.Netmon.API
{
#pragma warning disable 1591
#pragma warning disable 1570

    #region delegate definations

    /// <summary>
    /// Called when a packet is captured from network.
    /// </summary>
    /// <param name="hCaptureEngine">IN: The handle to the capture engine.</param>
    /// <param name="ulAdapterIndex">IN: The zero-based index of an adapter associated with a frame.</param>
    /// <param name="pCallerContext">IN: The user context associated with a capture.</param>
    /// <param name="hFrame">IN: An NM_RAW_FRAME (raw frame) or an NM_BOUND_FRAME.</param>
    public delegate void CaptureCallbackDelegate(IntPtr hCaptureEngine, uint ulAdapterIndex, IntPtr pCallerContext, IntPtr hFrame);
    #endregion

#pragma warning restore 1591
#pragma warning restore 1570
}
