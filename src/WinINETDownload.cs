/*
 * Downloads a URL through WinINet and returns a text report, not the raw data. The report starts
 * with a line naming the URL and proxy mode, followed by either the first open error or the body
 * decoded as UTF-8. A read error, if any, comes after the body. The proxy mode comes from sProxy:
 * null uses the preconfigured system settings, "DIRECT" connects without a proxy, and any other
 * string is used as an explicit proxy. Every handle that was opened is closed before returning,
 * the URL handle before the session handle.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace IEDiagDLL
{
 class WinINETDownload
{
    /// <summary>
    /// Flags can be combined bitwise. INTERNET_FLAG_FROM_CACHE and INTERNET_FLAG_OFFLINE share the
    /// value 0x01000000.
    /// </summary>
    public enum OpenFlags : uint
    {
        NONE = 0,
        INTERNET_FLAG_RESYNCHRONIZE = 0x00000800,
        INTERNET_FLAG_HYPERLINK = 0x00000400,
        INTERNET_FLAG_NO_UI = 0x00000200,
        INTERNET_FLAG_PRAGMA_NOCACHE = 0x00000100,
        INTERNET_FLAG_CACHE_ASYNC = 0x00000080,
        INTERNET_FLAG_FORMS_SUBMIT = 0x00000040,
        INTERNET_FLAG_FWD_BACK = 0x00000020,
        INTERNET_FLAG_NEED_FILE = 0x00000010,
        INTERNET_FLAG_ASYNC = 0x10000000,
        INTERNET_FLAG_FROM_CACHE = 0x01000000,
        INTERNET_FLAG_OFFLINE = 0x01000000,
        INTERNET_FLAG_RELOAD = 0x80000000,
        INTERNET_FLAG_SECURE = 0x00800000,
        INTERNET_FLAG_KEEP_CONNECTION = 0x00400000,
        INTERNET_FLAG_NO_AUTO_REDIRECT = 0x00200000,
        INTERNET_FLAG_READ_PREFETCH = 0x00100000,
        INTERNET_FLAG_NO_COOKIES = 0x00080000,
        INTERNET_FLAG_NO_AUTH = 0x00040000,
        INTERNET_FLAG_RESTRICTED_ZONE = 0x00020000,
        INTERNET_FLAG_CACHE_IF_NET_FAIL = 0x00010000,
    }

    /// <summary>
    /// NONE and INTERNET_OPEN_TYPE_PRECONFIG are both 0, so passing NONE requests the preconfigured
    /// proxy settings.
    /// </summary>
    public enum AccessType : int
    {
        NONE = 0,
        INTERNET_OPEN_TYPE_PRECONFIG = 0,
        INTERNET_OPEN_TYPE_DIRECT = 1,
        INTERNET_OPEN_TYPE_PROXY = 3,
        INTERNET_OPEN_TYPE_PRECONFIG_WITH_NO_AUTOPROXY = 4,
    }

    [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr InternetOpen(
        string strAppName,
        AccessType accessType,
        string strProxy,
        string strProxyBypass,
        OpenFlags openFlags);

    [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr InternetOpenUrl(
        IntPtr hInternet,
        string sURL,
        string Headers,
        uint dwHeadersLength,
        OpenFlags dwFlags,
        IntPtr context);

    [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool InternetCloseHandle(IntPtr hHandle);

    /// <summary>
    /// Reads at most dwNumberOfBytesToRead bytes into lpBuffer and reports the actual count through
    /// lpdwNumberOfBytesRead.
    /// </summary>
    [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool InternetReadFile(
        IntPtr hFile,
        [MarshalAs(UnmanagedType.LPArray)] byte[] lpBuffer,
        Int32 dwNumberOfBytesToRead,
        out Int32 lpdwNumberOfBytesRead);

    /// <summary>
    /// Errors do not throw. Each failure is written into the returned string, so callers get a
    /// report even when the download fails.
    /// </summary>
    public static String Download(String sURL, String sProxy)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("InternetOpenURL: " + sURL + "; ");
        IntPtr hInternet;

        if (sProxy == null)
        {
            sb.Append("PROXY: PreConfig " + sURL + "\r\n");
            hInternet = WinINETDownload.InternetOpen("Mozilla/4.0 (compatible; MSIE 7.0)", AccessType.NONE, null, null, WinINETDownload.OpenFlags.NONE);
        }
        else
        {
            // The comparison is exact and case-sensitive, so "direct" would be treated as a proxy
            // name.
            if (sProxy == "DIRECT")
            {
                sb.Append("PROXY: None (DIRECT)\r\n");
                hInternet = WinINETDownload.InternetOpen("Mozilla/4.0 (compatible; MSIE 7.0)", AccessType.INTERNET_OPEN_TYPE_DIRECT, null, null, WinINETDownload.OpenFlags.NONE);
            }
            else
            {
                sb.Append("PROXY: " + sProxy + "\r\n");
                // No bypass list is passed, so every request on this session goes through the
                // given proxy.
                hInternet = WinINETDownload.InternetOpen("Mozilla/4.0 (compatible; MSIE 7.0)", AccessType.INTERNET_OPEN_TYPE_PROXY, sProxy, null, WinINETDownload.OpenFlags.NONE);
            }

        }

        if (IntPtr.Zero == hInternet)
        {
            // The error code is read immediately after the failure, before any other call can
            // overwrite it.
            int InternetOpenErrCode = Marshal.GetLastWin32Error();
            sb.AppendFormat("InternetOpen failed. Error: {0}\r\n", Utilities.GetWin32ErrorMessage(InternetOpenErrCode));
            return sb.ToString();
        }

        const OpenFlags FLAGS = OpenFlags.INTERNET_FLAG_RELOAD | OpenFlags.INTERNET_FLAG_PRAGMA_NOCACHE;

        IntPtr hInternetFile = WinINETDownload.InternetOpenUrl(hInternet, sURL, null, 0, FLAGS, IntPtr.Zero);
        if (IntPtr.Zero == hInternetFile)
        {
            int InternetOpenUrlErrCode = Marshal.GetLastWin32Error();
            sb.AppendFormat("InternetOpenURL failed. Error: {0}\r\n", Utilities.GetWin32ErrorMessage(InternetOpenUrlErrCode));
            InternetCloseHandle(hInternet);
            return sb.ToString();
        }

        byte[] buffer = new byte[8 * 1024];
        int bytesRead;
        bool fRead;
        MemoryStream content = new MemoryStream();

        // The loop reads in 8 KB chunks and stops when a read fails or returns zero bytes, which
        // marks the end of data. The content is decoded whole, so no character is split between
        // chunks, and a failed read is reported after it.
        while (fRead = WinINETDownload.InternetReadFile(hInternetFile, buffer, buffer.Length, out bytesRead))
        {
            if (bytesRead == 0)
            {
                break;
            }
            content.Write(buffer, 0, bytesRead);
        }
        // Captured straight after the loop, before the decoding and closing calls. It is only
        // reported when the last read returned false.
        int InternetReadFileErrCode = Marshal.GetLastWin32Error();
        // Data read before a failure is still included, so a partial body can come before the read
        // error.
        sb.Append(Encoding.UTF8.GetString(content.ToArray()));
        if (!fRead)
        {
            sb.AppendFormat("InternetReadFile failed. Error: {0}\r\n", Utilities.GetWin32ErrorMessage(InternetReadFileErrCode));
        }
        InternetCloseHandle(hInternetFile);
        InternetCloseHandle(hInternet);
        return sb.ToString();
    }
}
}
