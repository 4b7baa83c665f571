/*
 * Turns discovery scope input into lists of IPv4 address strings and probes them. Numeric ranges,
 * a last-octet block, explicit IP lists and host names are expanded or resolved, exclusions are
 * subtracted, and string lists can be filtered by one ping per address. IPv4 ranges go through
 * IpToLong, GetIPRange and LongToIp, which treat an address as a 32-bit number, while other ranges
 * go to the NetTools range parser. Resolution and ping failures are mostly absorbed into empty or
 * partial results or logged rather than thrown. Further helpers reverse-resolve a name and read a
 * MAC address from ARP output through a batch file.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using DiscoveryService.Utils.DTO;

namespace DiscoveryService.Utils
{
    internal static class NetworkUtils
    {
        #region Public Methods
        /// <summary>
        /// Pings each host in turn, so every unreachable host costs a full ping timeout. A
        /// PingException counts as unreachable, but any other exception ends the loop and the
        /// addresses found so far are returned.
        /// </summary>
        internal static List<string> GetPingableIpsFromList(List<string> lstOfIpsinRange)
        {
            var result = new List<string>();
            try {
                foreach (string host in lstOfIpsinRange)
                {
                    if (IsMachinePingable(host))
                    {
                        result.Add(host);
                    }
                }
            }
            catch (Exception ex) {
                Shared.Logger.Error("Error While Checking whether machine is up or not.", ex);
            }

            return result;
        }

        /// <summary>
        /// Same ping filter, but each reachable address is wrapped in a CiList tagged with ciType.
        /// </summary>
        internal static List<global::DiscoveryService.DTO.CiList> GetPingableIpsFromList(List<string> lstOfIpsinRange, string ciType)
        {
            var result = new List<global::DiscoveryService.DTO.CiList>();
            try
            {
                foreach (string host in lstOfIpsinRange)
                {
                    if (IsMachinePingable(host))
                    {
                        result.Add(new global::DiscoveryService.DTO.CiList { type = ciType, ipAddress = host });
                    }
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error While Checking whether machine is up or not.", ex);
            }

            return result;
        }

        internal static List<string> GetAllIpListInRangeAndExplicitSet(string ipRangeStart, string ipRangeEnd, List<object>? ipList, List<string> excludeIpListInScan, string ipRangeType)
        {
            var allIpsListToScan = new List<string>();
            try
            {
                // Any ipRangeType other than the two handled leaves the range empty, so only the
                // explicit list is scanned.
                if (ipRangeType == IpRangeType.SPECIFIC_RANGE)
                {
                    Shared.Logger.Debug(
                        "Discovery is for Range Network between : " + ipRangeStart + " - " + ipRangeEnd);
                    allIpsListToScan = GetAllIpAddress(ipRangeStart, ipRangeEnd);
                }
                else if (ipRangeType == IpRangeType.ENTIRE_NETWORK)
                {
                    Shared.Logger.Debug(
                        "Discovery is for Entire Network IP Range : " + ipRangeStart);
                    ipRangeEnd = ipRangeStart.Substring(0, ipRangeStart.LastIndexOf('.'));
                    ipRangeEnd += ".255";
                    Shared.Logger.Debug(
                        "Getting Ip List between : " + ipRangeStart + " - " + ipRangeEnd);
                    allIpsListToScan = GetAllIpAddress(ipRangeStart, ipRangeEnd);
                    Shared.Logger.Debug($"Entire Network Ip count : {allIpsListToScan?.Count}");
                }

                if (ipList != null && ipList?.Count > 0)
                {
                    Shared.Logger.Debug(
                        $"found  {ipList.Count} Machines in IpList to scan as per user input.");
                    if (allIpsListToScan?.Count > 0)
                    {
                        // Explicit entries go through Convert.ToString, nulls and empty strings
                        // are dropped, and the rest are appended after the range with duplicates
                        // kept.
                        allIpsListToScan.AddRange((ipList != null ? (from x in ipList where x != null && !string.IsNullOrEmpty(Convert.ToString(x)) select Convert.ToString(x)).ToList() : null));
                    }
                    else
                    {
                        allIpsListToScan = ipList != null ? (from x in ipList where x != null && !string.IsNullOrEmpty(Convert.ToString(x)) select Convert.ToString(x)).ToList() : null;
                    }
                }

                if (excludeIpListInScan?.Count > 0)
                {
                    Shared.Logger.Debug(
                        $"Excluding {excludeIpListInScan?.Count} Machines from scan as per user input.");
                    if (excludeIpListInScan != null)
                    {
                        // Except drops excluded entries and also collapses duplicates, so the
                        // result holds each address once only when an exclude list is given.
                        allIpsListToScan = allIpsListToScan.Except(excludeIpListInScan).ToList();
                    }

                    Shared.Logger.Debug(
                        "Machines Excluded from scan if any in exclude list.");
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while getting ip list in range and explicit: ", ex);
            }

            // Null falls back to an empty list. After an exception, the list built up to that
            // point is returned.
            return allIpsListToScan ?? [];
        }

        internal static List<string> GetAllIpListInHostsetAndExplicitSet(List<object>? existingHostSet, List<string>? existingIpSet, List<string> excludeIpListInScan, Dictionary<string, string> hostIpMap)
        {
            var allIpsListToScan = new List<string>();
            try
            {
                if (existingHostSet != null && existingHostSet?.Count > 0)
                {
                    foreach (var host in existingHostSet)
                    {
                        if (host != null)
                        {
                            string hostName = Convert.ToString(host);
                            // Hosts that do not resolve to an IPv4 address are skipped without
                            // logging.
                            var ip = LookupForIp(hostName);
                            if (!string.IsNullOrEmpty(ip))
                            {
                                allIpsListToScan.Add(ip);
                                // TryAdd keeps the first address for a repeated host name and
                                // leaves an existing entry in the caller's map unchanged.
                                hostIpMap.TryAdd(hostName, ip);
                            }
                        }
                    }
                }
                else {
                    Shared.Logger.Debug("exisitng host set is empty.");
                }

                if (existingIpSet != null && existingIpSet?.Count > 0)
                {
                    if (allIpsListToScan?.Count > 0)
                    {
                        // Explicit IPs are appended after the resolved hosts. An address reached
                        // both ways appears twice unless an exclude list triggers the Except
                        // below.
                        allIpsListToScan.AddRange(existingIpSet != null ? (from x in existingIpSet where x != null && !string.IsNullOrEmpty(Convert.ToString(x)) select Convert.ToString(x)).ToList() : null);
                    }
                    else
                    {
                        allIpsListToScan = existingIpSet != null ? (from x in existingIpSet where x != null && !string.IsNullOrEmpty(Convert.ToString(x)) select Convert.ToString(x)).ToList() : null;
                    }
                }
                else
                {
                    Shared.Logger.Debug("exisitng Ip set is empty.");
                }

                if (excludeIpListInScan?.Count > 0)
                {
                    Shared.Logger.Debug(
                        $"Excluding {excludeIpListInScan?.Count} Machines from scan as per user input.");
                    if (excludeIpListInScan != null)
                    {
                        allIpsListToScan = allIpsListToScan.Except(excludeIpListInScan).ToList();
                    }

                    Shared.Logger.Debug(
                        "Machines Excluded from scan if any in exclude list.");
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while getting ip list in Host set and Explicit Set: ", ex);
            }

            return allIpsListToScan ?? [];
        }

        private static List<string> GetIPRange(long start, long end)
        {
            var result = new List<string>();

            for (var ip = start; ip <= end; ip++)
            {
                result.Add(LongToIp(ip));
            }

            return result;
        }

        private static long IpToLong(string startIp)
        {
            long result = 0;

            // IP Addresses are always 32 bits, so ipAddress
            // Build up the 32-bit address from the bytes.
            var vals = startIp.Split(['.'], StringSplitOptions.RemoveEmptyEntries);
            for (int i = 3; i >= 0; i--)
            {
                long.TryParse(vals[3 - i], out long ip);
                result |= (ip << (i * 8));
            }

            // The mask keeps only the low 32 bits.
            return result & 0xffffffff;
        }

        private static string LongToIp(long ip)
        {
            var result = new StringBuilder(15);

            for (int i = 0; i < 4; i++)
            {
                // Each pass takes the lowest byte and inserts it at the front, so the text builds
                // right to left: 167772421 gives 5, then 1.5, 0.1.5 and 10.0.1.5.
                long temp = ip & 0xff;
                result.Insert(0, temp.ToString());

                if (i < 3)
                {
                    result.Insert(0, '.');
                }

                ip >>= 8;
            }

            return result.ToString();
        }

        internal static bool IsIpv4(string ipAddress)
        {
            var result = false;
            // Text that does not parse returns false, which makes GetAllIpAddress hand the range
            // to the NetTools parser.
            if (System.Net.IPAddress.TryParse(ipAddress, out var ip))
            {
                switch (ip.AddressFamily)
                {
                    case AddressFamily.InterNetwork:
                        result = true;
                        break;

                    case AddressFamily.InterNetworkV6:
                        result = false;
                        break;
                }
            }

            return result;
        }

        private static List<string> GetAllIPsFromNetwork()
        {
            var ipAddressList = new List<string>();
            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var networkInterface in networkInterfaces)
            {
                var unicastIpInfoCol = networkInterface.GetIPProperties().UnicastAddresses;
                foreach (var unicastIpInfo in unicastIpInfoCol)
                {
                    if (!unicastIpInfo.IsDnsEligible && unicastIpInfo.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        string ip = unicastIpInfo.Address.ToString();
                        ipAddressList.Add(ip);
                    }
                }
            }

            return ipAddressList;
        }

        internal static bool IsMachinePingable(string nameOrAddress)
        {
            var pingable = false;
            Ping? pinger = null;
            try
            {
                pinger = new Ping();
                // One echo request with the default Ping timeout. Any status other than Success
                // counts as not pingable, and exceptions other than PingException propagate to the
                // caller.
                var reply = pinger.Send(nameOrAddress);
                pingable = reply.Status == IPStatus.Success;
            }
            catch (PingException)
            {
                // Discard PingExceptions and return false;
            }
            finally
            {
                pinger?.Dispose();
            }

            return pingable;
        }

        internal static List<string> GetAllIpsFromHosts(List<string> hostList)
        {
            var allIpsFromHosts = new List<string>();
            try
            {
                foreach (string host in hostList)
                {
                    try
                    {
                        var isIp = System.Net.IPAddress.TryParse(host, out var ipaddress);
                        // A literal address is kept in its normalized text without DNS. One whose
                        // text is four characters or fewer, such as ::1, goes through DNS instead.
                        if (isIp && ipaddress != null && ipaddress.ToString().Length > 4)
                        {
                            allIpsFromHosts.Add(ipaddress.ToString());
                        }
                        else
                        {
                            // Only the first IPv4 address DNS returns is kept, so a name with only
                            // IPv6 addresses contributes nothing.
                            var entry = System.Net.Dns.GetHostEntry(host);
                            var iplist = entry.AddressList;
                            if (iplist?.Length > 0)
                            {
                                foreach (var ip in iplist)
                                {
                                    // Checking for IPV4 address only.
                                    string hostIp = ip.ToString();
                                    System.Net.IPAddress.TryParse(hostIp, out var ipAdd);
                                    if (ipAdd != null && ipAdd.AddressFamily == AddressFamily.InterNetwork)
                                    {
                                        allIpsFromHosts.Add(hostIp);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception hostWiseException)
                    {
                        // A host that fails to resolve is skipped so the rest of the list is still
                        // processed.
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while getting Ips from host. ", ex);
                // A failure outside the per-host handling returns the input list itself in place
                // of any partial results.
                allIpsFromHosts = hostList;
            }

            return allIpsFromHosts;
        }

        /// <summary>
        /// Single-host form of the lookup above. It returns an empty string when no IPv4 address is
        /// found or resolution throws, and GetAllIpListInHostsetAndExplicitSet drops the host on
        /// that empty string.
        /// </summary>
        internal static string LookupForIp(string hostName)
        {
            string ipAddress;
            try
            {
                var isIp = System.Net.IPAddress.TryParse(hostName, out var ipaddress);
                if (isIp && ipaddress != null && ipaddress.ToString().Length > 4)
                {
                    ipAddress = ipaddress.ToString();
                }
                else
                {
                    ipAddress = string.Empty;
                    var entry = System.Net.Dns.GetHostEntry(hostName);
                    var iplist = entry.AddressList;

                    if (iplist?.Length > 0)
                    {
                        foreach (var ip in iplist)
                        {
                            // Checking for IPV4 address only.
                            string hostIp = ip.ToString();
                            System.Net.IPAddress.TryParse(hostIp, out var ipAdd);
                            if (ipAdd != null && ipAdd.AddressFamily == AddressFamily.InterNetwork)
                            {
                                ipAddress = hostIp;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                ipAddress = string.Empty;
            }

            return ipAddress;
        }

        internal static string GetMacAddressUsingARP(string ipAddress)
        {
            string macAddress = "";
            try
            {
                // Parsing first means only normalized address text is written into the batch
                // command below.
                if (!System.Net.IPAddress.TryParse(ipAddress, out var parsedIp))
                {
                    Shared.Logger.Error("Error while getting mac address. Invalid IP address : " + ipAddress);
                    return macAddress;
                }

                // make a BAT file that runs ARP for the address
                var theFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "getarp.bat");
                // The batch file sits in the application base directory and is rewritten on every
                // call.
                File.WriteAllText(theFile, "ARP -a " + parsedIp);

                // invoke the BAT file in an external process
                var p = new Process();
                p.StartInfo.FileName = theFile;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.RedirectStandardOutput = true;
                _ = p.Start();
                Shared.Logger.Debug($"Process to get mac using ARP started with id : {p.Id}");
                string output = "";
                // Standard output is read to its end before WaitForExit, and lines are
                // concatenated with no separator before matching.
                while (!p.StandardOutput.EndOfStream)
                {
                    var result = p.StandardOutput.ReadLine();
                    output += result;
                }

                p.WaitForExit();

                if (output != null)
                {
                    string pattern = "[0-9A-Fa-f]{2}";
                    // The colon form is tried first, and the dash form that Windows arp prints,
                    // such as 00-1a-2b-3c-4d-5e, only when the first finds nothing. The first
                    // MAC-shaped token anywhere in the output is the one returned.
                    string macPattern1 = $"{pattern}:{pattern}:{pattern}:{pattern}:{pattern}:{pattern}";
                    string macPattern2 = $"{pattern}-{pattern}-{pattern}-{pattern}-{pattern}-{pattern}";
                    var matchMacaddress = Regex.Match(output, macPattern1);

                    if (matchMacaddress != null)
                    {
                        // Regex.Match does not return null; a failed match has zero captures, and
                        // that is what triggers the fallback.
                        if (matchMacaddress.Captures?.Count == 0)
                        {
                            matchMacaddress = Regex.Match(output, macPattern2);
                        }
                    }

                    if (matchMacaddress != null && matchMacaddress.Captures?.Count > 0)
                    {
                        Shared.Logger.Debug("MAC => " + matchMacaddress.Value);
                        macAddress = matchMacaddress.Value;
                    }
                    else
                    {
                        Shared.Logger.Error("Error while getting mac address. output Data : " + output);
                    }
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while getting Mac address using ARP : ", ex);
            }

            // An empty string means the address was invalid, no MAC was found or the lookup threw.
            return macAddress;
        }

        internal static string GetHostNameFromIP(string ipAddress, string hostName)
        {
            string resolvedHostName = hostName;

            try
            {
                // A reverse DNS lookup happens only when the given host name is just the address
                // itself. Any other name comes back unchanged, and so does the original when the
                // lookup throws.
                if (ipAddress.Trim() == hostName.Trim())
                {
                    Shared.Logger.Debug("Looking up for host name:");
                    var hostEntry = System.Net.Dns.GetHostEntry(ipAddress);
                    resolvedHostName = hostEntry.HostName;
                    Shared.Logger.Debug("host name loockup Value : " + resolvedHostName);
                }
            }
            catch
            {
            }

            return resolvedHostName;
        }

        internal static List<string> GetAllIpAddress(string startIp, string endIp)
        {
            var result = new List<string>();
            // Only the start address picks the path, so a start that is not IPv4 sends both ends
            // to the NetTools parser.
            bool isIpv4 = IsIpv4(startIp);
            if (isIpv4)
            {
                long start = IpToLong(startIp);
                long end = IpToLong(endIp);
                result = GetIPRange(start, end);
            }
            else
            {
                // IPAddressRange reads "begin-end" as a range from start to end inclusive.
                var ipAddressRange = NetTools.IPAddressRange.Parse(startIp + "-" + endIp);
                // The whole range is enumerated into memory before each address is turned into a
                // string.
                var ipAdditionList = ipAddressRange.AsEnumerable().ToList();
                foreach (var ip in ipAdditionList)
                {
                    result.Add(ip.ToString());
                }
            }

            return result;
        }
        #endregion
    }
}
