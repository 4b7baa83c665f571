/*
 * Sequential-layout struct matching Win32 SECURITY_ATTRIBUTES: size, security descriptor pointer
 * and handle-inheritance flag.
 */
using System;
using System.Runtime.InteropServices;

namespace DiscoveryService.Utils
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct SECURITY_ATTRIBUTES
    {
        public uint nLength;
        public IntPtr lpSecurityDescriptor;
        public bool bInheritHandle;
    }
}
