/*
 * Sequential-layout struct matching Win32 PROCESS_INFORMATION: process and thread handles and ids.
 */
using System.Runtime.InteropServices;

namespace DiscoveryService.Utils
{
    [StructLayout(LayoutKind.Sequential)]
    struct PROCESS_INFORMATION
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public uint dwProcessId;
        public uint dwThreadId;
    }
}
