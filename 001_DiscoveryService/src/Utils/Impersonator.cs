using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace DiscoveryService.Utils
{
    /// <summary>
    /// Runs a piece of work under another Windows account, logged on through advapi32's LogonUser.
    /// A failed logon throws with the Windows error.
    /// </summary>
    internal static class Impersonator
    {
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        private const int LOGON32_PROVIDER_DEFAULT = 0;
        private const int LOGON32_PROVIDER_WINNT50 = 3;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
            int dwLogonType, int dwLogonProvider, out SafeAccessTokenHandle phToken);

        internal static bool ImpersonateValidUser(string userName, string domain, string password, Func<bool> action)
        {
            return RunAs(userName, domain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, action);
        }

        /// <summary>
        /// The account is used only for network access, such as a share; local work keeps the
        /// service's own identity. userName may be DOMAIN\user.
        /// </summary>
        internal static bool RunAsNetworkUser(string userName, string password, Func<bool> action)
        {
            string domain = null;
            int slash = userName.IndexOf('\\');
            if (slash >= 0)
            {
                domain = userName.Substring(0, slash);
                userName = userName.Substring(slash + 1);
            }
            return RunAs(userName, domain, password, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, action);
        }

        private static bool RunAs(string userName, string domain, string password, int logonType, int logonProvider, Func<bool> action)
        {
            if (!LogonUser(userName, domain, password, logonType, logonProvider, out SafeAccessTokenHandle token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            using (token)
            {
                return WindowsIdentity.RunImpersonated(token, action);
            }
        }
    }
}
