/*
 * Launch chains four Win32 calls, each using the handle the one before gave back, then closes the
 * tokens and process handles it opened, whether or not later steps worked. Callers see only the
 * bool it returns.
 */
using System;
using System.Runtime.InteropServices;

namespace DiscoveryService.Utils
{
    /// <summary>
    /// Starts a program on the desktop of the user logged on at the console, from a service that
    /// runs as LocalSystem: the user's token from wtsapi32, made primary, then CreateProcessAsUser.
    /// </summary>
    internal static class ProcessAsUser
    {
        private const uint MAXIMUM_ALLOWED = 0x02000000;
        /// <summary>
        /// Because lpEnvironment is passed as IntPtr.Zero, the child gets the service's
        /// environment, not the console user's.
        /// </summary>
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        private const uint NORMAL_PRIORITY_CLASS = 0x00000020;
        /// <summary>
        /// WTSGetActiveConsoleSessionId returns this value when no session is attached to the
        /// console, for example while sessions are switching.
        /// </summary>
        private const uint INVALID_SESSION_ID = 0xFFFFFFFF;

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>
        /// This call works only for a caller running as LocalSystem, which is why the service must
        /// run under that account.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess, ref SECURITY_ATTRIBUTES lpTokenAttributes,
            SECURITY_IMPERSONATION_LEVEL impersonationLevel, TOKEN_TYPE tokenType, out IntPtr phNewToken);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine,
            ref SECURITY_ATTRIBUTES lpProcessAttributes, ref SECURITY_ATTRIBUTES lpThreadAttributes, bool bInheritHandles,
            uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// False when no user is at the console or a call fails; the process is not waited for.
        /// </summary>
        internal static bool Launch(string appPath)
        {
            uint sessionId = WTSGetActiveConsoleSessionId();
            // The || short-circuits, so no token is asked for when there is no console session,
            // and userToken is never closed when it was not opened.
            if (sessionId == INVALID_SESSION_ID || !WTSQueryUserToken(sessionId, out IntPtr userToken))
            {
                return false;
            }

            var attributes = new SECURITY_ATTRIBUTES();
            // Windows reads nLength as the structure's size, so it must be set before the
            // structure is passed.
            attributes.nLength = (uint)Marshal.SizeOf(attributes);
            bool started = false;
            // CreateProcessAsUser needs a primary token, so the duplicate is made with
            // TokenPrimary.
            if (DuplicateTokenEx(userToken, MAXIMUM_ALLOWED, ref attributes, SECURITY_IMPERSONATION_LEVEL.SecurityIdentification,
                TOKEN_TYPE.TokenPrimary, out IntPtr primaryToken))
            {
                var startupInfo = new STARTUPINFO();
                startupInfo.cb = (uint)Marshal.SizeOf(startupInfo);
                // This is the interactive window station and its default desktop, so the program's
                // windows are visible to the user at the console.
                startupInfo.lpDesktop = @"winsta0\default";
                // The command line is null, so the program starts with no arguments, and its
                // working directory is the folder it is in.
                started = CreateProcessAsUser(primaryToken, appPath, null, ref attributes, ref attributes, false,
                    CREATE_UNICODE_ENVIRONMENT | NORMAL_PRIORITY_CLASS, IntPtr.Zero, System.IO.Path.GetDirectoryName(appPath),
                    ref startupInfo, out PROCESS_INFORMATION processInformation);
                if (started)
                {
                    // Closing these handles does not end the process; it only releases the
                    // service's references to it.
                    CloseHandle(processInformation.hThread);
                    CloseHandle(processInformation.hProcess);
                }
                CloseHandle(primaryToken);
            }
            CloseHandle(userToken);
            return started;
        }
    }
}
