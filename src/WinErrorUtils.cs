/*
 * Maps a fixed set of common COM HRESULT codes, given as unsigned integers, to the WinError
 * enumeration, and reports every other code as unknown.
 */
namespace IEDiagDLL
{
    class WinErrorUtils
    {
        /// <summary>
        /// These values are unsigned so that failure codes with the high bit set compare directly
        /// with the uint argument, with no sign conversion.
        /// </summary>
        private const uint S_OK = 0x00000000;
        private const uint E_ABORT = 0x80004004;
        private const uint E_ACCESSDENIED = 0x80070005;
        private const uint E_FAIL = 0x80004005;
        private const uint E_HANDLE = 0x80070006;
        private const uint E_INVALIDARG = 0x80070057;
        private const uint E_NOINTERFACE = 0x80004002;
        private const uint E_NOTIMPL = 0x80004001;
        private const uint E_OUTOFMEMORY = 0x8007000E;
        private const uint E_POINTER = 0x80004003;
        private const uint E_UNEXPECTED = 0x8000FFFF;

        /// <summary>
        /// Match a basic Windows error against a list of common result codes
        /// for the error.
        /// </summary>
        /// <param name="winErrorCode">Code to look up.</param>
        /// <returns>The basic Windows error enum.</returns>
        public static WinError GetWinError(uint winErrorCode)
        {
            // Matching is exact on the whole value: 0x80070005 gives ACCESS_DENIED, but a bare
            // Win32 error number such as 5 matches no case.
            switch(winErrorCode)
            {
                case S_OK: return WinError.NONE;
                case E_ABORT: return WinError.OPERATION_ABORTED;
                case E_ACCESSDENIED: return WinError.ACCESS_DENIED;
                case E_FAIL: return WinError.UNSPECIFIED_FAILURE;
                case E_HANDLE: return WinError.INVALID_HANDLE;
                case E_INVALIDARG: return WinError.INVALID_ARGUMENT;
                case E_NOINTERFACE: return WinError.NO_INTERFACE;
                case E_NOTIMPL: return WinError.NOT_IMPLEMENTED;
                case E_OUTOFMEMORY: return WinError.OUT_OF_MEMORY;
                case E_POINTER: return WinError.INVALID_POINTER;
                case E_UNEXPECTED: return WinError.UNEXPECTED_FAILURE;
                // Every code not listed lands here, including success codes other than zero.
                default: return WinError.UNKNOWN;
            }
        }

    }
}
