/*
 * Returns a GUID string that is generated once and then kept across runs. GetOrCreate reads from
 * the registry on Windows and from a file on other systems. Both paths return a stored non-blank
 * value when there is one, and otherwise create a new GUID, save it and return it. Any exception
 * yields an empty string, which callers must treat as having no identity.
 */
using System;

namespace DiscoveryService.Utils
{
    /// <summary>
    /// Stable per-install device identity.
    /// Windows: read/create SOFTWARE\Zenrerix\Common\deviceid (64-bit hive on 64-bit systems).
    /// Unix: /etc/zenrerix/deviceid. Returns empty string on any failure.
    /// </summary>
    static class DeviceIdentity
    {
        private const string RegistryKeyPath = @"SOFTWARE\Zenrerix\Common";
        private const string ValueName = "deviceid";
        private const string UnixPath = "/etc/zenrerix/deviceid";

        public static string GetOrCreate()
        {
            if (!OperatingSystem.IsWindows())
                return FromFile(UnixPath);

            return FromRegistry();
        }

        private static string FromRegistry()
        {
            try
            {
                // Choosing the view explicitly makes a 32-bit process on a 64-bit system use the
                // 64-bit hive instead of the redirected one. Writing under LocalMachine needs
                // administrative rights; without them the later CreateSubKey throws and the method
                // returns "".
                var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine,
                    Environment.Is64BitOperatingSystem
                        ? Microsoft.Win32.RegistryView.Registry64
                        : Microsoft.Win32.RegistryView.Registry32);

                using (var existing = baseKey.OpenSubKey(RegistryKeyPath))
                {
                    // The value counts only if it is a string and is not blank. A value of another
                    // kind, such as a DWORD, falls through and is replaced by a new GUID.
                    if (existing?.GetValue(ValueName) is string value && !string.IsNullOrWhiteSpace(value))
                        return value.Trim();
                }

                var fresh = Guid.NewGuid().ToString();
                // CreateSubKey opens the key for writing if it exists and creates it if not.
                using (var key = baseKey.CreateSubKey(RegistryKeyPath))
                {
                    if (key == null)
                        return string.Empty;
                    key.SetValue(ValueName, fresh, Microsoft.Win32.RegistryValueKind.String);
                }
                return fresh;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string FromFile(string path)
        {
            try
            {
                if (System.IO.File.Exists(path))
                {
                    var existing = System.IO.File.ReadAllText(path).Trim();
                    if (!string.IsNullOrWhiteSpace(existing))
                        return existing;
                }

                var fresh = Guid.NewGuid().ToString();
                var dir = System.IO.Path.GetDirectoryName(path);
                // This may create the parent folder, which usually needs root rights under /etc; a
                // failure ends in the catch and returns "".
                if (!string.IsNullOrEmpty(dir))
                    System.IO.Directory.CreateDirectory(dir);
                System.IO.File.WriteAllText(path, fresh + "\n");
                return fresh;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
