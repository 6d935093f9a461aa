/*
 * Reads the Winsock protocol catalog through WSCEnumProtocols into a fixed array of native
 * WSAPROTOCOL_INFO records. Each filled record is then wrapped in a WinsockProtocol that keeps its
 * protocol name, provider id and catalog entry id for callers. The two structs mirror the native
 * layout field by field, so their field order and sizes must match what the call writes.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace IEDiagDLL
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    internal struct WSAPROTOCOLCHAIN
    {
        public int ChainLen;
        /// <summary>
        /// A fixed seven-slot array that matches the native record size; ChainLen says how many
        /// slots hold entries.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
        public UInt32[] ChainEntries;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    internal struct WSAPROTOCOL_INFO
    {
        public UInt32 dwServiceFlags1;
        public UInt32 dwServiceFlags2;
        public UInt32 dwServiceFlags3;
        public UInt32 dwServiceFlags4;
        public UInt32 dwProviderFlags;
        public Guid ProviderId;
        public UInt32 dwCatalogEntryId;
        public WSAPROTOCOLCHAIN ProtocolChain;
        public int iVersion;
        public AddressFamily iAddressFamily;
        public int iMaxSockAddr;
        public int iMinSockAddr;
        public int iSocketType;
        public int iProtocol;
        public int iProtocolMaxOffset;
        public int iNetworkByteOrder;
        public int iSecurityScheme;
        public UInt32 dwMessageSize;
        public UInt32 dwProviderReserved;
        /// <summary>
        /// With CharSet.Auto this marshals as 256 UTF-16 characters on Windows, matching the wide
        /// record the import expects.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public String szProtocol;
    };

    class WinsockProtocol
    {
        WSAPROTOCOL_INFO m_protocolInfo;
        string m_name;
        Guid m_providerId;
        UInt32 m_catalogEntryId;

        public string Name
        {
            get { return m_name; }
        }

        public Guid ProviderId
        {
            get { return m_providerId; }
        }

        public UInt32 CatalogEntryId
        {
            get { return m_catalogEntryId; }
        }

        /// <summary>
        /// Copies the three exposed values out of the record once; later reads come from these
        /// fields.
        /// </summary>
        public WinsockProtocol(WSAPROTOCOL_INFO protocolInfo)
        {
            m_protocolInfo = protocolInfo;
            m_name = protocolInfo.szProtocol;
            m_providerId = protocolInfo.ProviderId;
            m_catalogEntryId = protocolInfo.dwCatalogEntryId;
        }
    }

    class WinsockUtils
    {
        [DllImport("Ws2_32.dll")]
        private static extern int WSCEnumProtocols(
            IntPtr lpiProtocols,        // OPTIONAL pointer to array of nProtocols ints
            [In, Out] WSAPROTOCOL_INFO[] lpProtocolBuffer,  // pointer to buffer to fill with WSAPROTOCOL_INFOW structures
            ref int lpdwBufferLength,   // pointer to size in bytes, of lpProtocolBuffer
            out int lpErrorno           // pointer to error code
        );

        public static List<WinsockProtocol> EnumerateWinsockCatalog()
        {
            int nEntries;
            int nNoChars;
            int nErrno;
            nNoChars = Marshal.SizeOf(typeof(WSAPROTOCOL_INFO));
            // Room for at most 100 catalog entries. The length passed to the call is in bytes, so
            // it is 100 record sizes.
            WSAPROTOCOL_INFO[] wsaInfo = new WSAPROTOCOL_INFO[100];
            nNoChars *= wsaInfo.Length;
            nErrno = 0;

            // On failure nEntries is -1, and the error code the call gave back is thrown.
            nEntries = WSCEnumProtocols(IntPtr.Zero, wsaInfo, ref nNoChars, out nErrno);
            if (nEntries < 0)
                throw new System.ComponentModel.Win32Exception(nErrno);

            // nEntries is the count actually written, so only the first nEntries array slots are
            // wrapped.
            List<WinsockProtocol> protocols = new List<WinsockProtocol>(nEntries);
            for (int i = 0; i < nEntries; i++)
            {
                protocols.Add(new WinsockProtocol(wsaInfo[i]));
            }

            return protocols;
        }
    }
}
