/*
 * Walks one WinINET URL cache container and collects the source URL of each entry. Each call gets
 * a 4096-byte unmanaged buffer. When WinINET reports that the buffer is too small, the buffer is
 * grown to the size WinINET asks for and the call is tried once more. The enumeration handle and
 * the buffer are released in a finally block, even if reading fails.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace IEDiagDLL
{
    /// <summary>
    /// Enumerates the entries of a WinINET cache container ("cookie:", "visited:", ...).
    /// </summary>
    class WinINETCache
    {
        public const int ERROR_INSUFFICIENT_BUFFER = 122;

        [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr FindFirstUrlCacheEntryW(string lpszUrlSearchPattern, IntPtr lpFirstCacheEntryInfo, ref int lpcbCacheEntryInfo);

        [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool FindNextUrlCacheEntryW(IntPtr hEnumHandle, IntPtr lpNextCacheEntryInfo, ref int lpcbCacheEntryInfo);

        [DllImport("wininet.dll", SetLastError = true)]
        public static extern bool FindCloseUrlCache(IntPtr hEnumHandle);

        /// <summary>
        /// Returns the source URL of each entry in the container; an empty list when it has none
        /// or cannot be read.
        /// </summary>
        public List<string> GetCacheContainerEntries(string container)
        {
            List<string> entries = new List<string>();
            // On input this is the buffer size; after an insufficient-buffer failure, WinINET sets
            // it to the required size.
            int size = 4096;
            IntPtr buffer = Marshal.AllocHGlobal(size);
            IntPtr hEnum = IntPtr.Zero;
            try
            {
                hEnum = FindFirstUrlCacheEntryW(container, buffer, ref size);
                // GetLastWin32Error is meaningful here because the import sets SetLastError.
                if (hEnum == IntPtr.Zero && Marshal.GetLastWin32Error() == ERROR_INSUFFICIENT_BUFFER)
                {
                    buffer = Marshal.ReAllocHGlobal(buffer, new IntPtr(size));
                    hEnum = FindFirstUrlCacheEntryW(container, buffer, ref size);
                }
                // An empty container, or any other failure, returns the empty list.
                if (hEnum == IntPtr.Zero)
                    return entries;

                while (true)
                {
                    // INTERNET_CACHE_ENTRY_INFO starts with dwStructSize, then lpszSourceUrlName.
                    IntPtr url = Marshal.ReadIntPtr(buffer, IntPtr.Size);
                    // Entries without a source URL are skipped.
                    if (url != IntPtr.Zero)
                        entries.Add(Marshal.PtrToStringUni(url));

                    // The buffer goes back to 4096 bytes before each call, so a size grown for one
                    // large entry is not kept.
                    size = 4096;
                    buffer = Marshal.ReAllocHGlobal(buffer, new IntPtr(size));
                    if (!FindNextUrlCacheEntryW(hEnum, buffer, ref size))
                    {
                        // Any error other than a short buffer ends the walk. This includes running
                        // out of entries.
                        if (Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER)
                            break;
                        buffer = Marshal.ReAllocHGlobal(buffer, new IntPtr(size));
                        // A second failure after resizing also ends the walk, which keeps the loop
                        // from repeating forever.
                        if (!FindNextUrlCacheEntryW(hEnum, buffer, ref size))
                            break;
                    }
                }
            }
            finally
            {
                // hEnum is zero when FindFirst failed, so only a handle that was opened gets
                // closed.
                if (hEnum != IntPtr.Zero)
                    FindCloseUrlCache(hEnum);
                Marshal.FreeHGlobal(buffer);
            }
            return entries;
        }
    }
}
