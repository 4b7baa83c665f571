/*
 * P/Invoke entry points into wimgapi.dll for reading WIM image files. A caller opens the file with
 * WIMCreateFile and can set a temporary path, count images and load one by index. It then reads
 * that image's information and closes each handle with WIMCloseHandle. SetLastError lets
 * Marshal.GetLastWin32Error report failures.
 */
using System;
using System.Runtime.InteropServices;

namespace DiscoveryService.Wim
{
    internal static class WimApi
    {
        /// <summary>
        /// Standard Win32 read access and open-existing values, passed to WIMCreateFile.
        /// </summary>
        public const uint WIM_GENERIC_READ = 0x80000000;
        public const uint WIM_OPEN_EXISTING = 3;

        [DllImport("wimgapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr WIMCreateFile(
            string path,
            uint desiredAccess,
            uint creationDisposition,
            uint flagsAndAttributes,
            uint compressionType,
            out uint creationResult
        );

        [DllImport("wimgapi.dll", SetLastError = true)]
        public static extern uint WIMGetImageCount(IntPtr hWim);

        [DllImport("wimgapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool WIMSetTemporaryPath(IntPtr hWim, string path);

        [DllImport("wimgapi.dll", SetLastError = true)]
        public static extern IntPtr WIMLoadImage(IntPtr hWim, uint index);

        /// <summary>
        /// On success, ppvImageInfo receives a pointer to the information buffer and pcbImageInfo
        /// its size in bytes.
        /// </summary>
        [DllImport("wimgapi.dll", SetLastError = true)]
        public static extern bool WIMGetImageInformation(IntPtr hImage, out IntPtr ppvImageInfo, out uint pcbImageInfo);

        [DllImport("wimgapi.dll", SetLastError = true)]
        public static extern void WIMCloseHandle(IntPtr hObject);
    }
}
