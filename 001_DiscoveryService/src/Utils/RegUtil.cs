using Microsoft.Win32;

namespace DiscoveryService.Utils
{
    internal static class RegUtil
    {
        /// <summary>
        /// Reads a value under HKEY_LOCAL_MACHINE in the 64-bit registry view, so a 32-bit process
        /// sees what 64-bit installers wrote. Null when the key or value is missing.
        /// </summary>
        internal static object GetRegValueView(string hklmPath, string valueName)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = baseKey.OpenSubKey(hklmPath))
            {
                return key?.GetValue(valueName);
            }
        }
    }
}
