/*
 * Groups named constants for the API: fixed sizes, and uint status codes reporting capture-file
 * and frame errors.
 */
namespace Microsoft.Protocols.TestTools.Netmon.API
{
    public class NmConstant
    {
        /// <summary>
        /// Size in bytes of a MAC address.
        /// </summary>
        public const int MAC_ADDRESS_SIZE = 6;
        public const int MAX_PATH = 260;
        /// <summary>
        /// A GUID occupies 0x10, that is 16, bytes.
        /// </summary>
        public const int NMAPI_GUID_SIZE = 0x10;
    }

    public class NmStatusCode
    {
        /// <summary>
        /// All these codes share the high part 0xe111 and are numbered in sequence from 0x0001 to
        /// 0x000c, giving twelve codes.
        /// </summary>
        public const uint NM_STATUS_FRAME_TOO_BIG_FOR_FILE = 0xe1110001;
        public const uint NM_STATUS_FILE_TOO_SMALL = 0xe1110002;
        public const uint NM_STATUS_FILE_TOO_LARGE = 0xe1110003;
        public const uint NM_STATUS_FRAME_CONTINUES_INTO_NEXT_FRAME = 0xe1110004;
        public const uint NM_STATUS_FRAME_RANGE_OUT_OF_BOUNDS = 0xe1110005;
        public const uint NM_STATUS_WRONG_ENDIAN = 0xe1110006;
        public const uint NM_STATUS_INVALID_PCAP_FILE = 0xe1110007;
        public const uint NM_STATUS_WRONG_PCAP_VERSION = 0xe1110008;
        public const uint NM_STATUS_UNSUPPORTED_FILE_TYPE = 0xe1110009;
        public const uint NM_STATUS_INVALID_NETMON_CAP_FILE = 0xe111000a;
        public const uint NM_STATUS_UNSUPPORTED_PCAP_DLT = 0xe111000b;
        public const uint NM_STATUS_API_VERSION_MISMATCHED = 0xe111000c;
    }
}
