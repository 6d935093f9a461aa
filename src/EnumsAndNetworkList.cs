/*
 * Declares internal enums that label diagnostic log formats, log sections, tool kinds, completion
 * status, compression, proxy modes, add-on kinds and error categories, plus COM interop
 * definitions for the Windows Network List Manager. The interop part forms a chain: a
 * NetworkListManager instance, cast to INetworkListManager, hands out IEnumNetworks or
 * IEnumNetworkConnections, which yield INetwork and INetworkConnection objects. Each of those
 * leads to the other through GetNetworkConnections and GetNetwork. Every interop interface is
 * dual, so it can be called early-bound through the vtable or late-bound by its DispId numbers.
 */
using System;
using System.Runtime.InteropServices;

namespace IEDiagDLL
{
    internal enum IEDiagLogType
    {
        XMLRaw,
        XMLCAB,
        XMLZip
    }

    internal enum IEDiagLogSectionType
    {
        Data,
        Errors,
        Xslt,
        SolicitedData
    }

    internal enum IEDiagToolType
    {
        DataCollector,
        TroubleShooter,
        Mechanic,
        CaptureTool
    }

    internal enum ToolCompletedStatus
    {
        CompletedNoErrors,
        CompletedWithErrors,
        Incompleted
    }

    /// <summary>
    /// These are bit flags rather than a plain list. A network that reaches the IPv4 internet while
    /// IPv6 is idle reports 0x40 | 0x2 = 0x42, so test each bit with a mask instead of comparing
    /// for equality. DISCONNECTED is the absence of every bit.
    /// </summary>
    public enum NLM_CONNECTIVITY
    {
        NLM_CONNECTIVITY_DISCONNECTED = 0x0,
        NLM_CONNECTIVITY_IPV4_NOTRAFFIC = 0x1,
        NLM_CONNECTIVITY_IPV6_NOTRAFFIC = 0x2,
        NLM_CONNECTIVITY_IPV4_SUBNET = 0x10,
        NLM_CONNECTIVITY_IPV4_LOCALNETWORK = 0x20,
        NLM_CONNECTIVITY_IPV4_INTERNET = 0x40,
        NLM_CONNECTIVITY_IPV6_SUBNET = 0x100,
        NLM_CONNECTIVITY_IPV6_LOCALNETWORK = 0x200,
        NLM_CONNECTIVITY_IPV6_INTERNET = 0x400
    }

    /// <summary>
    /// Plain values, not flags: a single value is returned, never a combination of bits.
    /// </summary>
    public enum NLM_DOMAIN_TYPE
    {
        NLM_DOMAIN_TYPE_NON_DOMAIN_NETWORK = 0x0,
        NLM_DOMAIN_TYPE_DOMAIN_NETWORK = 0x1,
        NLM_DOMAIN_TYPE_DOMAIN_AUTHENTICATED = 0x2
    }

    /// <summary>
    /// ALL (0x3) is CONNECTED (0x1) combined with DISCONNECTED (0x2), so passing it to GetNetworks
    /// lists both kinds.
    /// </summary>
    public enum NLM_ENUM_NETWORK
    {
        NLM_ENUM_NETWORK_CONNECTED = 0x1,
        NLM_ENUM_NETWORK_DISCONNECTED = 0x2,
        NLM_ENUM_NETWORK_ALL = 0x3
    }

    /// <summary>
    /// For a ComImport interface the runtime maps methods to native slots by their order of
    /// declaration, not by name or DispId. Members here must stay in this sequence; adding,
    /// removing or reordering one calls the wrong native method.
    /// </summary>
    [ComImport]
    [GuidAttribute("DCB00002-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
    public interface INetwork
    {
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetName();

        [DispId(2)]
        void SetName([MarshalAs(UnmanagedType.BStr)]
        string szNetworkNewName);

        [DispId(3)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetDescription();

        [DispId(4)]
        void SetDescription([MarshalAs(UnmanagedType.BStr)]string szDescription);

        [DispId(5)]
        Guid GetNetworkId();

        [DispId(6)]
        NLM_DOMAIN_TYPE GetDomainType();

        [DispId(7)]
        IEnumNetworkConnections GetNetworkConnections();

        /// <summary>
        /// Returns two 64-bit FILETIME values split into 32-bit halves. Rebuild each as
        /// ((ulong)high &lt;&lt; 32) | low before converting it, for example with
        /// DateTime.FromFileTime.
        /// </summary>
        [DispId(8)]
        void GetTimeCreatedAndConnected(out UInt32 pdwLowDateTimeCreated,
            out UInt32 pdwHighDateTimeCreated,
            out UInt32 pdwLowDateTimeConnected,
            out UInt32 pdwHighDateTimeConnected);

        [DispId(9)]
        bool IsConnectedToInternet();

        [DispId(10)]
        bool IsConnected();

        [DispId(11)]
        NLM_CONNECTIVITY GetConnectivity();

        [DispId(12)]
        NLM_NETWORK_CATEGORY GetCategory();

        [DispId(13)]
        void SetCategory(NLM_NETWORK_CATEGORY NewCategory);
    };

    [ComImport]
    [GuidAttribute("DCB00003-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
    public interface IEnumNetworks : System.Collections.IEnumerable
    {
        /// <summary>
        /// DispId -4 is the standard COM id for obtaining a new enumerator object.
        /// </summary>
        [DispId(-4)]
        void GetEnumerator([MarshalAs(UnmanagedType.IUnknown)] out object ppEnumVar);

        /// <summary>
        /// rgelt holds a single interface, so this declaration fits requests with celt of 1.
        /// pceltFetched reports how many came back and is zero once the list is exhausted, which is
        /// what ends a read loop.
        /// </summary>
        [DispId(1)]
        void Next(UInt32 celt,
            out INetwork rgelt,
            ref UInt32 pceltFetched);

        [DispId(2)]
        void Skip(UInt32 celt);

        [DispId(3)]
        void Reset();

        [DispId(4)]
        void Clone(out IEnumNetworks ppEnumNetwork);
    }

    [ComImport]
    [GuidAttribute("DCB00005-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
    public interface INetworkConnection
    {
        [DispId(1)]
        INetwork GetNetwork();

        [DispId(2)]
        bool IsConnectedToInternet();

        [DispId(3)]
        bool IsConnected();

        [DispId(4)]
        NLM_CONNECTIVITY GetConnectivity();

        [DispId(5)]
        Guid GetConnectionId();

        [DispId(6)]
        Guid GetAdapterId();

        [DispId(7)]
        NLM_DOMAIN_TYPE GetDomainType();
    }

    [ComImport]
    [GuidAttribute("DCB00006-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
    public interface IEnumNetworkConnections
    {
        [DispId(-4)]
        void GetEnumerator([MarshalAs(UnmanagedType.IUnknown)] out object ppEnumVar);

        [DispId(1)]
        void Next(UInt32 celt,
            out INetworkConnection rgelt,
            ref UInt32 pceltFetched);

        [DispId(2)]
        void Skip(UInt32 celt);

        [DispId(3)]
        void Reset();

        [DispId(4)]
        void Clone(out IEnumNetworkConnections ppEnumNetwork);
    }
    /// <summary>
    /// Values read by INetwork.GetCategory and written by SetCategory.
    /// </summary>
    public enum NLM_NETWORK_CATEGORY
    {
        NLM_NETWORK_CATEGORY_PUBLIC = 0x00,
        NLM_NETWORK_CATEGORY_PRIVATE = 0x01,
        NLM_NETWORK_CATEGORY_DOMAIN_AUTHENTICATED = 0x02
    }

    [ComImport]
    [GuidAttribute("DCB00000-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
    public interface INetworkListManager
    {
        /// <summary>
        /// Without PreserveSig, a failing HRESULT from any of these methods surfaces as a
        /// COMException rather than as a return code.
        /// </summary>
        [DispId(1)]
        IEnumNetworks GetNetworks(NLM_ENUM_NETWORK Flags);

        [DispId(2)]
        INetwork GetNetwork(Guid gdNetworkId);

        [DispId(3)]
        IEnumNetworkConnections GetNetworkConnections();

        [DispId(4)]
        INetworkConnection GetNetworkConnection(Guid gdNetworkConnectionId);

        [DispId(5)]
        void IsConnectedToInternet(out Boolean pbIsConnected);

        [DispId(6)]
        void IsConnected(out Boolean pbIsConnected);

        [DispId(7)]
        NLM_CONNECTIVITY GetConnectivity();
    }

    /// <summary>
    /// The system Network List Manager COM class; created with new and used through
    /// INetworkListManager.
    /// </summary>
    [ComImport]
    [GuidAttribute("DCB00C01-570F-4A9B-8D69-199FDBA5723B")]
    public class NetworkListManager
    {
    }

    internal enum LogFileCompressionTypes
    {
        NoCompression,
        CabCompresion,
        GZIPCompression
    }

    /// <summary>
    /// None is 0 and is therefore the default value of an unassigned field.
    /// </summary>
    internal enum NetworkProxyType
    {
        None,
        IE,
        Fixed,
        Direct,
        Default
    }

    /// <summary>
    /// Explicit values start at Unknown = 0, so an unassigned field of this type reads as Unknown.
    /// </summary>
    internal enum ADDON_TYPES
    {
        Unknown = 0,
        BHO = 1,
        BrowserExtension = 2,
        ActiveXControl = 3,
        ActiveXControlPhoenixBit = 4,
        Toolbar = 5,
        ExplorerBar = 6
    }

    /// <summary>
    /// NONE = 0 is the default, so a zero-initialized value means no error.
    /// </summary>
    internal enum WinError
    {
        NONE = 0,
        OPERATION_ABORTED = 1,
        ACCESS_DENIED = 2,
        UNSPECIFIED_FAILURE = 3,
        INVALID_HANDLE = 4,
        INVALID_ARGUMENT = 5,
        NO_INTERFACE = 6,
        NOT_IMPLEMENTED = 7,
        OUT_OF_MEMORY = 8,
        INVALID_POINTER = 9,
        UNEXPECTED_FAILURE = 10,
        UNKNOWN = 11
    }
}
