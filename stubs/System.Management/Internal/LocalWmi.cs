// Part of the stand-in for System.Management (see ../System.Management.csproj): the WMI classes
// (namespace root\cimv2) that 001_DiscoveryService queries on its own machine, answered from this
// Linux machine. Only the classes and properties the service reads are here:
//   Win32_OperatingSystem          Caption, Version (/etc/os-release), CSDVersion (none: null),
//                                  LastBootUpTime (/proc/stat btime, as a DMTF datetime)
//   Win32_ComputerSystem           Name (host name), Domain, PartOfDomain, Workgroup (the DNS domain
//                                  of the host's canonical name, as `hostname -d`; with none, the
//                                  machine is in workgroup "WORKGROUP" as Windows reports it),
//                                  Manufacturer, Model (/sys/class/dmi/id/sys_vendor, product_name),
//                                  TotalPhysicalMemory (/proc/meminfo MemTotal, bytes)
//   Win32_ComputerSystemProduct    UUID (/sys/class/dmi/id/product_uuid)
//   Win32_SystemEnclosure          ChassisTypes (/sys/class/dmi/id/chassis_type)
//   Win32_BaseBoard                SerialNumber (/sys/class/dmi/id/board_serial)
//   Win32_BIOS                     SerialNumber (/sys/class/dmi/id/product_serial, the system serial
//                                  that Windows reports here)
//   Win32_NetworkAdapter           AdapterType, PhysicalAdapter, NetEnabled, MACAddress, one per
//                                  network interface other than loopback (/sys/class/net)
//   Win32_NetworkAdapterConfiguration  IPEnabled, Description, DNSServerSearchOrder, one per
//                                  interface other than loopback; method SetDNSServerSearchOrder.
// A value that cannot be read here (no DMI table, a file only root may read) is null, as WMI gives
// for an empty property. Classes not listed, and other namespaces, have no instances here, so a
// query on them returns an empty collection.
//
// DNS: Linux keeps one resolver list for all interfaces, in /etc/resolv.conf (or the file named by
// the environment variable WMI_STANDIN_RESOLV_CONF, which tests point at a scratch copy). Every
// IP-enabled adapter reports its "nameserver" lines as DNSServerSearchOrder, and
// SetDNSServerSearchOrder rewrites those lines (the other lines are kept), as the Windows method
// rewrites the adapter's list.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace System.Management.Internal
{
    internal static class LocalWmi
    {
        private const string ResolvConfVariable = "WMI_STANDIN_RESOLV_CONF";
        private const string DmiDir = "/sys/class/dmi/id";

        private sealed class WmiClass
        {
            public WmiClass(string name, string[] properties, Func<IEnumerable<Instance>> instances)
            {
                Name = name;
                Properties = properties;
                Instances = instances;
            }

            public string Name { get; }
            public string[] Properties { get; }
            public Func<IEnumerable<Instance>> Instances { get; }
        }

        private sealed class Instance
        {
            public Instance(object key, Dictionary<string, object> values)
            {
                Key = key;
                Values = values;
            }

            public object Key { get; }
            public Dictionary<string, object> Values { get; }
        }

        private static readonly Dictionary<string, WmiClass> Classes =
            new[]
            {
                new WmiClass("Win32_OperatingSystem", new[] { "Caption", "CSDVersion", "LastBootUpTime", "Version" }, OperatingSystem),
                new WmiClass("Win32_ComputerSystem", new[] { "Domain", "Manufacturer", "Model", "Name", "PartOfDomain", "TotalPhysicalMemory", "Workgroup" }, ComputerSystem),
                new WmiClass("Win32_ComputerSystemProduct", new[] { "UUID" }, ComputerSystemProduct),
                new WmiClass("Win32_SystemEnclosure", new[] { "ChassisTypes" }, SystemEnclosure),
                new WmiClass("Win32_BaseBoard", new[] { "SerialNumber" }, BaseBoard),
                new WmiClass("Win32_BIOS", new[] { "SerialNumber" }, Bios),
                new WmiClass("Win32_NetworkAdapter", new[] { "AdapterType", "MACAddress", "NetEnabled", "PhysicalAdapter" }, NetworkAdapters),
                new WmiClass("Win32_NetworkAdapterConfiguration", new[] { "Description", "DNSServerSearchOrder", "IPEnabled" }, NetworkAdapterConfigurations),
            }.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);

        public static IEnumerable<ManagementBaseObject> Select(string ns, WqlQuery query)
        {
            if (!string.Equals(ns, ScopePath.DefaultNamespace, StringComparison.OrdinalIgnoreCase)
                || !Classes.TryGetValue(query.ClassName, out WmiClass wmiClass))
            {
                return Array.Empty<ManagementBaseObject>();
            }

            // Every property named in the query must belong to the class, as WMI checks.
            List<string> selected = null;
            if (query.Properties != null)
            {
                selected = query.Properties.Select(p => Canonical(wmiClass, p)).ToList();
            }

            foreach (string p in query.PropertiesRead())
            {
                Canonical(wmiClass, p);
            }

            var result = new List<ManagementBaseObject>();
            foreach (Instance instance in wmiClass.Instances())
            {
                if (query.Where != null && !query.Where.Evaluate(name => instance.Values[Canonical(wmiClass, name)]))
                {
                    continue;
                }

                IEnumerable<string> names = wmiClass.Properties.Where(p => selected == null || selected.Contains(p));
                result.Add(new ManagementObject(
                    wmiClass.Name,
                    names.Select(n => new KeyValuePair<string, object>(n, instance.Values[n])),
                    instance.Key));
            }

            return result;
        }

        public static ManagementBaseObject GetMethodParameters(string className, string methodName)
        {
            if (string.Equals(className, "Win32_NetworkAdapterConfiguration", StringComparison.OrdinalIgnoreCase)
                && string.Equals(methodName, "SetDNSServerSearchOrder", StringComparison.OrdinalIgnoreCase))
            {
                return new ManagementBaseObject("__PARAMETERS", new[] { new KeyValuePair<string, object>("DNSServerSearchOrder", null) });
            }

            throw new ManagementException("Not found");
        }

        public static ManagementBaseObject InvokeMethod(ManagementObject target, string methodName, ManagementBaseObject inParameters)
        {
            if (!string.Equals(target.ClassName, "Win32_NetworkAdapterConfiguration", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(methodName, "SetDNSServerSearchOrder", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Not found");
            }

            if (!(target.InstanceKey is string interfaceName))
            {
                // Called on the class rather than on an adapter.
                throw new ManagementException("Invalid method Parameter(s)");
            }

            uint returnValue = SetDnsServerSearchOrder(interfaceName, inParameters?["DNSServerSearchOrder"] as string[]);
            if (returnValue == 0)
            {
                target["DNSServerSearchOrder"] = ReadNameServers();
            }

            return new ManagementBaseObject("__PARAMETERS", new[] { new KeyValuePair<string, object>("ReturnValue", returnValue) });
        }

        private static string Canonical(WmiClass wmiClass, string property)
        {
            string found = wmiClass.Properties.FirstOrDefault(p => string.Equals(p, property, StringComparison.OrdinalIgnoreCase));
            if (found == null)
            {
                throw new ManagementException("Invalid query");
            }

            return found;
        }

        // ---- Win32_OperatingSystem ----

        private static IEnumerable<Instance> OperatingSystem()
        {
            Dictionary<string, string> release = ReadOsRelease();
            release.TryGetValue("PRETTY_NAME", out string pretty);
            release.TryGetValue("NAME", out string name);
            release.TryGetValue("VERSION_ID", out string versionId);

            yield return new Instance(null, new Dictionary<string, object>
            {
                ["Caption"] = pretty ?? name ?? ReadText("/proc/sys/kernel/ostype"),
                ["CSDVersion"] = null,
                ["LastBootUpTime"] = BootTime() is DateTime boot ? ManagementDateTimeConverter.ToDmtf(boot) : null,
                ["Version"] = versionId ?? ReadText("/proc/sys/kernel/osrelease"),
            });
        }

        private static Dictionary<string, string> ReadOsRelease()
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            string text = ReadText("/etc/os-release") ?? ReadText("/usr/lib/os-release");
            if (text == null)
            {
                return values;
            }

            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.Length == 0 || line[0] == '#' || eq <= 0)
                {
                    continue;
                }

                string value = line.Substring(eq + 1).Trim();
                if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[value.Length - 1] == value[0])
                {
                    value = value.Substring(1, value.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\");
                }

                values[line.Substring(0, eq)] = value;
            }

            return values;
        }

        private static DateTime? BootTime()
        {
            string stat = ReadText("/proc/stat");
            if (stat != null)
            {
                foreach (string line in stat.Split('\n'))
                {
                    if (line.StartsWith("btime ", StringComparison.Ordinal)
                        && long.TryParse(line.Substring(6).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out long seconds))
                    {
                        return DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime;
                    }
                }
            }

            return null;
        }

        // ---- Win32_ComputerSystem ----

        private static IEnumerable<Instance> ComputerSystem()
        {
            string domain = DnsDomain();
            bool partOfDomain = domain != null;
            yield return new Instance(null, new Dictionary<string, object>
            {
                ["Domain"] = partOfDomain ? domain : "WORKGROUP",
                ["Manufacturer"] = ReadDmi("sys_vendor"),
                ["Model"] = ReadDmi("product_name"),
                ["Name"] = Environment.MachineName,
                ["PartOfDomain"] = partOfDomain,
                ["TotalPhysicalMemory"] = TotalMemory(),
                ["Workgroup"] = partOfDomain ? null : "WORKGROUP",
            });
        }

        /// <summary>The part of the host's canonical name after its first dot, as `hostname -d` gives it.</summary>
        private static string DnsDomain()
        {
            string canonical;
            try
            {
                canonical = Dns.GetHostEntry(Dns.GetHostName()).HostName;
            }
            catch (SocketException)
            {
                canonical = Dns.GetHostName();
            }

            int dot = canonical?.IndexOf('.') ?? -1;
            if (dot <= 0 || dot == canonical.Length - 1)
            {
                return null;
            }

            return canonical.Substring(dot + 1).TrimEnd('.');
        }

        private static object TotalMemory()
        {
            string meminfo = ReadText("/proc/meminfo");
            if (meminfo == null)
            {
                return null;
            }

            foreach (string line in meminfo.Split('\n'))
            {
                if (line.StartsWith("MemTotal:", StringComparison.Ordinal))
                {
                    string[] parts = line.Substring(9).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length > 0 && ulong.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out ulong kib))
                    {
                        return kib * 1024UL;
                    }
                }
            }

            return null;
        }

        // ---- DMI-backed classes ----

        private static IEnumerable<Instance> ComputerSystemProduct()
        {
            yield return new Instance(null, new Dictionary<string, object>
            {
                // Windows writes the SMBIOS UUID in upper case.
                ["UUID"] = ReadDmi("product_uuid")?.ToUpperInvariant(),
            });
        }

        private static IEnumerable<Instance> SystemEnclosure()
        {
            string chassis = ReadDmi("chassis_type");
            object types = null;
            if (chassis != null && ushort.TryParse(chassis, NumberStyles.None, CultureInfo.InvariantCulture, out ushort type))
            {
                types = new[] { type };
            }

            yield return new Instance(null, new Dictionary<string, object> { ["ChassisTypes"] = types });
        }

        private static IEnumerable<Instance> BaseBoard()
        {
            yield return new Instance(null, new Dictionary<string, object> { ["SerialNumber"] = ReadDmi("board_serial") });
        }

        private static IEnumerable<Instance> Bios()
        {
            yield return new Instance(null, new Dictionary<string, object> { ["SerialNumber"] = ReadDmi("product_serial") });
        }

        private static string ReadDmi(string name)
        {
            return ReadText(Path.Combine(DmiDir, name));
        }

        // ---- network adapters ----

        private static IEnumerable<NetworkInterface> Adapters()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.NetworkInterfaceType != NetworkInterfaceType.Loopback);
        }

        private static IEnumerable<Instance> NetworkAdapters()
        {
            foreach (NetworkInterface ni in Adapters())
            {
                string sysDir = Path.Combine("/sys/class/net", ni.Name);
                // ARPHRD_ETHER (1): Ethernet and Wi-Fi alike, which Windows both calls "Ethernet 802.3".
                string arpType = ReadText(Path.Combine(sysDir, "type"));
                byte[] mac = ni.GetPhysicalAddress().GetAddressBytes();
                yield return new Instance(ni.Name, new Dictionary<string, object>
                {
                    ["AdapterType"] = arpType == "1" ? "Ethernet 802.3" : null,
                    ["MACAddress"] = mac.Length == 0 || mac.All(b => b == 0) ? null : string.Join(":", mac.Select(b => b.ToString("X2", CultureInfo.InvariantCulture))),
                    ["NetEnabled"] = ni.OperationalStatus == OperationalStatus.Up,
                    // A virtual interface (bridge, veth, tun, ifb) has no device behind it in sysfs.
                    ["PhysicalAdapter"] = Directory.Exists(Path.Combine(sysDir, "device")),
                });
            }
        }

        private static IEnumerable<Instance> NetworkAdapterConfigurations()
        {
            string[] nameServers = ReadNameServers();
            foreach (NetworkInterface ni in Adapters())
            {
                bool ipEnabled = IsIpEnabled(ni);
                yield return new Instance(ni.Name, new Dictionary<string, object>
                {
                    ["Description"] = ni.Description,
                    ["DNSServerSearchOrder"] = ipEnabled ? nameServers : null,
                    ["IPEnabled"] = ipEnabled,
                });
            }
        }

        private static bool IsIpEnabled(NetworkInterface ni)
        {
            return ni.GetIPProperties().UnicastAddresses.Count > 0;
        }

        private static string ResolvConfPath()
        {
            string path = Environment.GetEnvironmentVariable(ResolvConfVariable);
            return string.IsNullOrEmpty(path) ? "/etc/resolv.conf" : path;
        }

        /// <summary>The "nameserver" addresses of the resolver file, in order; null when it has none.</summary>
        private static string[] ReadNameServers()
        {
            string text = ReadRaw(ResolvConfPath());
            if (text == null)
            {
                return null;
            }

            string[] servers = text.Split('\n')
                .Select(NameServerOf)
                .Where(s => s != null)
                .ToArray();
            return servers.Length == 0 ? null : servers;
        }

        private static string NameServerOf(string line)
        {
            string[] parts = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length >= 2 && parts[0] == "nameserver" ? parts[1] : null;
        }

        /// <summary>
        /// Writes the list in place of the file's "nameserver" lines. Return values as the Windows
        /// method's: 0 done, 84 IP not enabled on the adapter, 91 access denied, 65 other failure.
        /// </summary>
        private static uint SetDnsServerSearchOrder(string interfaceName, string[] servers)
        {
            NetworkInterface ni = Adapters().FirstOrDefault(a => a.Name == interfaceName);
            if (ni == null || !IsIpEnabled(ni))
            {
                return 84;
            }

            foreach (string server in servers ?? Array.Empty<string>())
            {
                if (!IPAddress.TryParse(server, out _))
                {
                    // Windows: 70, "Invalid IP address": the whole list is refused.
                    return 70;
                }
            }

            string path = ResolvConfPath();
            try
            {
                string text = File.Exists(path) ? File.ReadAllText(path) : string.Empty;
                var lines = text.Length == 0 ? new List<string>() : text.TrimEnd('\n').Split('\n').ToList();
                var output = new List<string>();
                bool written = false;
                foreach (string line in lines)
                {
                    if (NameServerOf(line) != null)
                    {
                        if (!written)
                        {
                            output.AddRange((servers ?? Array.Empty<string>()).Select(s => "nameserver " + s));
                            written = true;
                        }

                        continue;
                    }

                    output.Add(line);
                }

                if (!written)
                {
                    output.AddRange((servers ?? Array.Empty<string>()).Select(s => "nameserver " + s));
                }

                // Written in place (not by rename), so a bind-mounted /etc/resolv.conf is changed too.
                File.WriteAllText(path, string.Join("\n", output) + "\n");
                return 0;
            }
            catch (UnauthorizedAccessException)
            {
                return 91;
            }
            catch (IOException)
            {
                return 65;
            }
        }

        // ---- files ----

        /// <summary>The trimmed text of a file, or null when it is missing, unreadable or empty.</summary>
        private static string ReadText(string path)
        {
            string text = ReadRaw(path)?.Trim();
            return string.IsNullOrEmpty(text) ? null : text;
        }

        private static string ReadRaw(string path)
        {
            try
            {
                return File.ReadAllText(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
