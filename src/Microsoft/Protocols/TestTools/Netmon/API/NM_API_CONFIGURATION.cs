using System;
using System.Runtime.InteropServices;

namespace Microsoft.Protocols.TestTools.Netmon.API
{
#pragma warning disable 1591
#pragma warning disable 1570

    #region constant and enum definations


    #endregion

    #region structure definations

    /// <summary>
    /// Size must be set to the marshalled size of this struct before it is passed, so the native
    /// side can check the version.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct NM_API_CONFIGURATION
    {
        /// <summary>
        /// IN: Size of this structure
        /// </summary>
        public ushort Size;

        /// <summary>
        /// IN: Maximum number of raw frame handle count.
        /// </summary>
        public uint RawFrameHandleCountLimit;

        /// <summary>
        /// IN: Maximum number of parsed frame handle count.
        /// </summary>
        public uint ParsedFrameHandleCountLimit;

        /// <summary>
        /// IN: Maximum number of capture engine count.
        /// </summary>
        public uint CaptureEngineCountLimit;

        /// <summary>
        /// IN: Maximum number of parser count.
        /// </summary>
        public uint NplParserCountLimit;

        /// <summary>
        /// IN: Maximum number of frame parser config count.
        /// </summary>
        public uint FrameParserConfigCountLimit;

        /// <summary>
        /// IN: Maximum number of frame parser count.
        /// </summary>
        public uint FrameParserCountLimit;

        /// <summary>
        /// IN: Maximum number of capture file count.
        /// </summary>
        public uint CaptureFileCountLimit;
        /// <summary>
        /// IN: Threading mode 0 = Multi thread, 1 = Single thread
        /// </summary>
        public ushort ThreadingMode;

        /// <summary>
        /// IN: Options for conversation grouping.
        /// </summary>
        public NmConversationConfigOption ConversationOption;

        /// <summary>
        /// IN: Options for reassembly of protocols.
        /// </summary>
        public NmReassemblyConfigOption ReassemblyOption;

        /// <summary>
        /// IN: Specify capture file mode.
        /// </summary>
        public NmCaptureFileFlag CaptureFileMode;

        /// <summary>
        /// IN: Specify frame parse option.
        /// </summary>
        public NmFrameParseOptions FrameParsingOption;
        
        /// <summary>
        /// IN: Specify the CaptureCallbackDelegate callback exit mode.
        /// </summary>
        public NmCaptureCallbackExitMode CaptureCallbackExitMode;

        /// <summary>
        /// IN: Specify the max capture file size.
        /// </summary>
        public uint MaxCaptureFileSize;

        /// <summary>
        /// IN: Specify the min capture file size.
        /// </summary>
        public uint MinCaptureFileSize;

        /// <summary>
        /// IN: Specify the max api handle limit.
        /// </summary>
        public uint MaxApiHandleLimit;
    }

    /// <summary>
    /// The fixed-size arrays and Pack 8 must match the native adapter info; a layout change here
    /// shifts every later field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct NM_NIC_ADAPTER_INFO
    {
        /// <summary>
        /// Size of the NM_ADAPTER_INFO structure.
        /// </summary>
        public UInt16 Size;

        /// <summary>
        /// Permanent on-card MAC address for this adapter.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6, ArraySubType = UnmanagedType.U1)]
        public byte[] PermanentAddr;

        /// <summary>
        /// Current MAC address for this adapter.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6, ArraySubType = UnmanagedType.U1)]
        public byte[] CurrentAddr;

        /// <summary>
        /// NDIS media type that adapter uses, see NDIS_MEDIUM in ntddndis.h.
        /// </summary>
        public NDIS_MEDIUM MediaType;

        /// <summary>
        /// The connection-oriented medium adapter uses. Typically NdisPhysicalMediumUnspecified for non-wireless.
        /// </summary>
        public NDIS_PHYSICAL_MEDIUM PhysicalMediaType;

        /// <summary>
        /// Adapter path name, like \DEVICE\{E8E66991-E704-40A4-BC87-A8E27128D6C7}.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260, ArraySubType = UnmanagedType.U2)]
        public char[] ConnectionName;

        /// <summary>
        /// Friendly name of the adapter, like Local Area Connection.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260, ArraySubType = UnmanagedType.U2)]
        public char[] FriendlyName;

        /// <summary>
        /// Adapter name without path information, like {E8E66991-E704-40A4-BC87-A8E27128D6C7}.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260, ArraySubType = UnmanagedType.U2)]
        public char[] Guid;

        /// <summary>
        /// Current operational state, see NmAdapterOpState.
        /// </summary>
        public NmAdapterOpState OpState;

        /// <summary>
        /// Driver media enabled state.
        /// </summary>
        public int Enabled;

        /// <summary>
        /// Status of promiscuous mode capturing.
        /// </summary>
        public Int32 PModeEnabled;

        /// <summary>
        /// Callback function when PModeEnabled is true.
        /// </summary>
        [MarshalAs(UnmanagedType.FunctionPtr)]
        public CaptureCallbackDelegate CallBackFunction;
    }

    /// <summary>
    /// Option takes the bit flags in the comment below, and they may be combined.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct NM_ORDER_PARSER_PARAMETER
    {
        /// <summary>
        /// Size of the NM_ORDER_PARSER_PARAMETER structure.
        /// </summary>
        public ushort Size;

        /// <summary>
        /// The NM_FRAME_PARSER handle to re-order the parse order.
        /// </summary>
        public IntPtr hFrameParser;

        /// <summary>
        /// Bit flags indicating how the parsing order should be changed.
        /// NM_ORDER_PARSER_OPTION_FIRST_ON_PORT = 0x00000001
        /// NM_ORDER_PARSER_OPTION_AFTER_ON_PORT = 0x00000002
        /// NM_ORDER_PARSER_OPTION_BEFORE_ON_PORT = 0x00000004
        /// </summary>
        public UInt32 Option;
    }

    #endregion
}
#pragma warning restore 1591
#pragma warning restore 1570
