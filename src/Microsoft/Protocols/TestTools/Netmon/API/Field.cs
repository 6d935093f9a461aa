using System;
using System.Runtime.InteropServices;
using System.IO;

namespace Microsoft.Protocols.TestTools.Netmon.API
{
#pragma warning disable 1591
#pragma warning disable 1570

    #region constant and enum definations

    /// <summary>
    /// Selects which extra name string a parsed-field query returns.
    /// </summary>
    public enum NmParsedFieldNames : uint
    {
        /// <summary>
        /// Name Path
        /// </summary>
        NamePath = 0,

        /// <summary>
        /// NPL Data Type Name
        /// </summary>
        DataTypeName = 1,

        /// <summary>
        /// Containing Protocol Name
        /// </summary>
        ContainingProtocolName = 2

    }

    /// <summary>
    /// Frame Parsing option
    /// </summary>
    public enum NmFrameParseOptions : uint
    {
        /// <summary>
        /// Default option
        /// </summary>
        None = 0x00,

        /// <summary>
        /// When parsing the frame, the display string will always use full field name for a field in NPL file.
        /// </summary>
        FieldFullNameRequired = 0x01,

        /// <summary>
        /// When parsing the frame, the display string will always use full path name for a field in NPL file, such as NDIS/MAC/Ethernet/EthernetII/EtherType.
        /// </summary>
        ContainingProtocolNameRequired = 0x02,

        /// <summary>
        /// When parsing the frame, the display string will always use data type name for a field in NPL file, such as NDIS/MAC/Ethernet/EthernetII/NdisMediaType.
        /// </summary>
        DataTypeNameRequired = 0x04,

        /// <summary>
        /// When parsing the frame, the parameter set in <see cref="FrameParseOptions"/> will be used for current parsing.
        /// </summary>
        NmUseFrameNumberParameter = 0x08,

        /// <summary>
        /// End marker for the options; it is not itself an option to pass.
        /// </summary>
        ParsingOptionLast = 0x09  // This should be the last protocol parsing option (with appropriate value).
    }

    public enum NmNplParserLoadingOption : uint
    {
        NmLoadNplOptionNone = 0x00,
        NmAppendRegisteredNplSets = 0x01
    }

    /// <summary>
    /// WrapAround is zero, so it is the mode used when no flag is set.
    /// </summary>
    public enum NmCaptureFileFlag : uint
    {
        WrapAround = 0x00,
        Chain = 0x01,
        LastFlag = 0x02
    }

    public enum NmReassemblyConfigOption : uint
    {
        None = 0x00,
        Last = 0x01
    }

    public enum NmConversationConfigOption : uint
    {
        None = 0x00,
        Last = 0x01
    }

    /// <summary>
    /// No value is zero, so a zeroed configuration holds an exit mode that matches neither member.
    /// </summary>
    public enum NmCaptureCallbackExitMode : uint
    {
        DiscardRemainFrames = 0x01,
        ReturnRemainFrames = 0x02
    }

    public enum NmAdapterOpState : uint
    {
        None = 0x00000000,
        Bound = 0x00000001,
        Stopped = 0x00000002,
        Capturing = 0x00000003,
        Paused = 0x00000004
    }

    public enum NmCallbackMsgType : uint
    {
        None = 0x00000000,
        Error = 0x00000001,
        Warning = 0x00000002,
        Information = 0x00000003,
        Last = 0x00000004
    }

    public enum NmFrameFragmentationType : uint
    {
        None = 0x00000000,
        Start = 0x00000001,
        Middle = 0x00000002,
        End = 0x00000003
    }

    public enum NmCaptureMode : uint
    {
        LocalOnly = 0x00000000,
        Promiscuous = 0x00000001
    }

    /// <summary>
    /// The type of network medium as enumerated by the network driver interface specification (NDIS)
    /// </summary>
    public enum NDIS_MEDIUM
    {
        Ndis_802_3,
        Ndis_802_5,
        Ndis_Fddi,
        Ndis_Wan,
        Ndis_LocalTalk,
        Ndis_Dix,
        Ndis_ArcnetRaw,
        Ndis_Arcnet878_2,
        Ndis_Atm,
        Ndis_WirelessWan,
        Ndis_Irda,
        Ndis_Bpc,
        Ndis_CoWan,
        Ndis_1394,
        Ndis_InfiniBand,
        Ndis_Tunnel,
        Ndis_Native802_11,
        Ndis_Loopback,
        NdisMediumMax
    }

    /// <summary>
    /// Order is also significant here; the native values are implicit indexes.
    /// </summary>
    public enum NDIS_PHYSICAL_MEDIUM
    {
       Ndis_Unspecified,
       Ndis_WirelessLan,
       Ndis_CableModem,
       Ndis_PhoneLine,
       Ndis_PowerLine,
       Ndis_DSL,
       Ndis_FibreChannel,
       Ndis_1394,
       Ndis_WirelessWan,
       Ndis_Native802_11,
       Ndis_Bluetooth,
       Ndis_Infiniband,
       Ndis_WiMax,
       Ndis_UWB,
       Ndis_802_3,
       Ndis_802_5,
       Ndis_Irda,
       Ndis_WiredWAN,
       Ndis_WiredCoWan,
       Ndis_Other,
       NdisPhysicalMediumMax
    }
    #endregion

    #region structure definations

    /// <summary>
    /// Pack 8 and the field order must match the native structure; Size has to be set to its
    /// marshalled size before use.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct NmParsedFieldInfo
    {
        /// <summary>
        /// The size of this struction.
        /// </summary>
        public ushort Size;

        /// <summary>
        /// Indentation level.
        /// </summary>
        public ushort FieldIndent;

        /// <summary>
        /// Length of Namepath (string FieldDisplayValue).
        /// </summary>
        public ushort NamePathLength;

        /// <summary>
        /// Length of Name of data type defined in NPL (string DataTypeName).
        /// </summary>
        public ushort NplDataTypeNameLength;

        /// <summary>
        /// The length of protocol name (string ProtocolName).
        /// </summary>
        public ushort ProtocolNameLength;

        /// <summary>
        /// Bit offset in the packet raw data buffer this field is located
        /// at. This is relative to the beginning of the protocol the field belongs to.
        /// </summary>
        public uint ProtocolBitOffset;

        /// <summary>
        /// Frame bit offset.
        /// </summary>
        public uint FrameBitOffset;

        /// <summary>
        /// Field bit length.
        /// </summary>
        public uint FieldBitLength;

        /// <summary>
        /// Value type.
        /// </summary>
        public ushort ValueType;

        /// <summary>
        /// The length of the value buffer (byte[] FieldValueBuffer).
        /// </summary>
        public ushort ValueBufferLength;
    }

    /// <summary>
    /// Has no explicit StructLayout, so the default sequential layout applies; the char arrays
    /// marshal as 260 UTF-16 units each.
    /// </summary>
    public struct NmFragmentationInfo
    {
        /// <summary>
        /// The size of this structure.
        /// </summary>
        public ushort Size;

        /// <summary>
        /// Name of protocol containing beginning fragment.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray,SizeConst = 260,ArraySubType = UnmanagedType.U2)]
        public char[] FragmentedProtocolName;

        /// <summary>
        /// Name of protocol in which fragments are reassembled.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260, ArraySubType = UnmanagedType.U2)]
        public char[] PayloadProtocolName;

        /// <summary>
        /// Type of fragment.
        /// </summary>
        public NmFrameFragmentationType FragmentType;
    }


    /// <summary>
    /// The three strings are marshalled as pointers to wide strings, so they only need to live as
    /// long as the call that uses them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct NM_PROTOCOL_SEQUENCE_CONFIG 
    {
        /// <summary>
        /// Size of this structure.
        /// </summary>
        public ushort Size;

        /// <summary>
        /// Group key string to identify sequence config type
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string GroupKeyString;

        /// <summary>
        /// Parent property string to identify data where sequence values will be extracted to.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string SequencePropertyString;

        /// <summary>
        /// Field property string to extract value from packets, to identify relavent packets
        /// while stitching them together to a single sequence.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string NextSequencePropertyString;
    }
    #endregion
}
#pragma warning restore 1591
#pragma warning restore 1570
