// Part of the stand-in for System.Management (see ../System.Management.csproj): reads a WMI
// namespace path such as @"\\host\root\cimv2", @"\\.\root\cimv2" or @"root\cimv2", and tells
// this machine from another host.
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace System.Management.Internal
{
    internal sealed class ScopePath
    {
        public const string DefaultNamespace = @"root\cimv2";

        public static readonly ScopePath Default = new ScopePath(".", DefaultNamespace);

        private ScopePath(string host, string ns)
        {
            Host = host;
            Namespace = ns;
        }

        public string Host { get; }

        public string Namespace { get; }

        public static ScopePath Parse(string path)
        {
            string text = (path ?? string.Empty).Trim().Replace('/', '\\');
            if (text.Length == 0)
            {
                return Default;
            }

            string host = ".";
            if (text.StartsWith(@"\\", StringComparison.Ordinal))
            {
                int end = text.IndexOf('\\', 2);
                host = end < 0 ? text.Substring(2) : text.Substring(2, end - 2);
                text = end < 0 ? string.Empty : text.Substring(end + 1);
            }

            string ns = text.Trim('\\');
            return new ScopePath(host.Length == 0 ? "." : host, ns.Length == 0 ? DefaultNamespace : ns);
        }

        /// <summary>True when the host names this machine: ".", localhost, its host name (short or
        /// long), or one of its own addresses.</summary>
        public bool IsLocal
        {
            get
            {
                string host = Host.Trim('[', ']');
                if (host == "." || host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                foreach (string name in LocalNames())
                {
                    if (host.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                if (IPAddress.TryParse(host, out IPAddress address))
                {
                    if (IPAddress.IsLoopback(address))
                    {
                        return true;
                    }

                    foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        foreach (UnicastIPAddressInformation a in ni.GetIPProperties().UnicastAddresses)
                        {
                            if (a.Address.Equals(address))
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Throws as a WMI connection to an unreachable host does: no WMI service answers for
        /// another host from this machine.
        /// </summary>
        public void EnsureReachable()
        {
            if (!IsLocal)
            {
                // HRESULT_FROM_WIN32(RPC_S_SERVER_UNAVAILABLE)
                throw new COMException("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)", unchecked((int)0x800706BA));
            }
        }

        private static IEnumerable<string> LocalNames()
        {
            string hostName = Dns.GetHostName();
            yield return hostName;
            yield return Environment.MachineName;
            int dot = hostName.IndexOf('.');
            if (dot > 0)
            {
                yield return hostName.Substring(0, dot);
            }
        }
    }
}
