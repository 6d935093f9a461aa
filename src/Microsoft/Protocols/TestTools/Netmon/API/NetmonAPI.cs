/*
 * Declares the Network Monitor capture API as static P/Invoke methods and has no logic of its own.
 * The adapter functions take the engine handle that NmOpenCaptureEngine returns. Frames are added
 * to a file handle from NmCreateCaptureFile, and NmCloseHandle releases a handle.
 */
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Protocols.TestTools.Netmon.API
{
#pragma warning disable 1591

    /// <summary>
    /// P/Invoke declarations for the capture functions of NmApi.dll. Each returns a Win32 status,
    /// 0 on success.
    /// </summary>
    public class NetmonAPI
    {
        [DllImport("NmApi.dll")]
        public static extern UInt32 NmOpenCaptureEngine(out IntPtr phCaptureEngine);

        /// <summary>
        /// The file name is marshalled as a UTF-16 string.
        /// </summary>
        [DllImport("NmApi.dll", CharSet = CharSet.Unicode)]
        public static extern UInt32 NmCreateCaptureFile([MarshalAs(UnmanagedType.LPWStr)] String pFileName, UInt32 ulSize, NmCaptureFileFlag ulFlags, out IntPtr phCaptureFile, out UInt32 pulReturnSize);

        [DllImport("NmApi.dll")]
        public static extern UInt32 NmGetAdapterCount(IntPtr hCaptureEngine, out UInt32 ulCount);

        /// <summary>
        /// Native code keeps only a function pointer to the callback. The managed delegate must
        /// therefore stay referenced for as long as the adapter may call it, or the garbage
        /// collector can collect it.
        /// </summary>
        [DllImport("NmApi.dll")]
        public static extern UInt32 NmConfigAdapter(IntPtr hCaptureEngine, UInt32 ulIndex, CaptureCallbackDelegate CallbackFunction, IntPtr pCallerContext, NmCaptureCallbackExitMode ExitMode);

        /// <summary>
        /// The adapter index ranges from 0 up to one less than the count from NmGetAdapterCount.
        /// </summary>
        [DllImport("NmApi.dll")]
        public static extern UInt32 NmStartCapture(IntPtr hCaptureEngine, UInt32 ulAdapterIndex, NmCaptureMode CaptureMode);

        [DllImport("NmApi.dll")]
        public static extern UInt32 NmStopCapture(IntPtr hCaptureEngine, UInt32 ulAdapterIndex);

        [DllImport("NmApi.dll")]
        public static extern UInt32 NmAddFrame(IntPtr hCaptureFile, IntPtr hFrame);

        [DllImport("NmApi.dll")]
        public static extern UInt32 NmCloseHandle(IntPtr hObjectHandle);
    }

#pragma warning restore 1591
}
