/*
 * Collects facts about the local Windows machine, such as its outbound IPv4 address, subnet mask,
 * host and domain names, OS name and version, serial numbers and logged-on user. It gets them from
 * WMI queries, socket route lookups and short-lived child processes, and GetRefreshCycleInputData
 * combines them into one refresh-cycle payload. Next to this sit helpers for comparing and packing
 * versions, converting to epoch milliseconds, decoding a product key from a digital product ID,
 * extracting archives with 7z, editing the active adapter's DNS search order and running processes
 * with captured output. The class keeps no fields; RunLongProcess and its output handler share
 * only the process.txt file in the working directory.
 */
using Microsoft.Deployment.WindowsInstaller;
using DiscoveryService.DTO;
using DiscoveryService.Operations;
using log4net;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace DiscoveryService.Utils
{
    internal class SysUtility
    {
        /// <summary>
        /// Fills the payload by calling the getters below one after another. subnetMask is looked
        /// up from the address chosen for ipAddress, so it must be set after it. nmapEnabled is
        /// true only when a non-empty nmap version string came back. Getters without their own
        /// catch, such as GetOSName, GetServicePack and GetDomainName, let an exception end the
        /// whole build.
        /// </summary>
        public static RefreshCycleInput GetRefreshCycleInputData(Configuration poller)
        {
            RefreshCycleInput input = new RefreshCycleInput();
            input.ipAddress = GetIPAddress();
            input.hostName = GetHostName();
            input.domainName = GetDomainName();
            input.servicePack = GetServicePack();
            input.osPlatform = GetOSPlatform();
            input.startUp = poller.StartupCall;
            input.uuid = poller.UUID;
            input.deviceId = DeviceIdentity.GetOrCreate();
            input.architecture = GetArchitectureBitValue();
            input.loggedOnUser = GetCurrentUserCmd();
            input.macAddress = GetMacAddress();
            input.osName = GetOSName();
            // GetOSVersion returns an empty Version on failure, so this field becomes "0.0" rather
            // than being left unset.
            input.osVersion = GetOSVersion().ToString();
            input.pollerId = poller.PollerID;
            input.pollerVersion = poller.PollerVersion;
            input.fullObjectRequired = false;
            input.commandIds = new List<Object>();
            input.serialNumber = GetMotherboardSerialNumber();
            input.biosSerialNumber = GetBIOSSerialNumber();
            input.subnetMask = GetSubnetMask(input.ipAddress);
            input.nmapVersion = NmapDiscovery.GetNmapVersion();
            input.nmapEnabled = !string.IsNullOrEmpty(input.nmapVersion);
            input.npcapVersion = NmapDiscovery.GetPcapVersion();

            return input;
        }

        /// <summary>
        /// Returns true only for a non-null response whose status is 400, 401, 403, 404, 500, 502
        /// or 503. Every other status code, and a null response, gives false.
        /// </summary>
        public static bool IsRequestRequiredStore(IRestResponse response)
        {
            bool retval = false;
            if (response != null)
            {
                if ((response.StatusCode == HttpStatusCode.BadRequest || response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden || response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.InternalServerError || response.StatusCode == HttpStatusCode.ServiceUnavailable || response.StatusCode == HttpStatusCode.BadGateway))
                {
                    retval = true;
                }
            }
            return retval;
        }

        /// <summary>
        /// Compare product version with msi version
        /// returns a negative value if product version is older,
        /// 0 if equal, a positive value if newer
        /// </summary>
        /// <param name="productVersion"></param>
        /// <param name="msiVersion"></param>
        /// <returns></returns>
        internal static int CompareVersion(string productVersion, string msiVersion)
        {
            // System.Version throws on null or malformed text. Missing components count as -1, so
            // comparing "1.2" with "1.2.0" gives a negative result because Build -1 is less than
            // 0.
            Version p = new Version(productVersion);
            Version v = new Version(msiVersion);
            return p.CompareTo(v);
        }
        /// <summary>
        /// Read Infromation from MSI File with given Proerty name
        /// </summary>
        /// <param name="msiFile"></param>
        /// <param name="propname"></param>
        /// <returns></returns>
        public static string GetMSIProperty(string msiFile, string propname)
        {
            try
            {
                // Opens the package read-only and reads one entry from its Property table. The
                // using block closes the database before returning, and any exception becomes an
                // empty string.
                using (Database database = new Database(msiFile, DatabaseOpenMode.ReadOnly))
                {

                    return database.ExecutePropertyQuery(propname);
                }
            }
            catch
            {
                return string.Empty;
            }

        }
        /// <summary>
        /// Always reports the versions as not identical
        /// </summary>
        /// <param name="version"></param>
        /// <param name="msiVersion"></param>
        /// <returns></returns>
        internal static bool IsVersionSame(string version, string msiVersion)
        {
            bool identical = false;
            return identical;
        }
        public static Int64 GetMillis(DateTime dt)
        {
            // The cast binds to TotalSeconds before the multiplication, so fractions of a second
            // are dropped and the result is a multiple of 1000. For example, 1.75 s after the
            // epoch gives 1000. A DateTime of Unspecified kind is treated as local by
            // ToUniversalTime.
            return (Int64)(dt.ToUniversalTime().Subtract(new DateTime(1970, 1, 1))).TotalSeconds * 1000;
        }

        /// <summary>
        /// ddMMyyyy to millis
        /// </summary>
        /// <param name="datestring"></param>
        /// <returns></returns>
        public static Int64 GetMillis(string datestring)
        {

            string dt = $"{datestring.Substring(0, 2)}-{datestring.Substring(2, 2)}-{datestring.Substring(4, 4)}";
            if (datestring.Length <= 8)
            {
                dt += " 23:59:59";
            }
            // Characters 0-1 are read as the day, 2-3 as the month and 4-7 as the year, and the
            // time is pinned to 23:59:59 local before conversion to UTC milliseconds. Input
            // shorter than eight characters, or an impossible day or month, throws.
            DateTime datetime = new DateTime(Convert.ToInt32(datestring.Substring(4, 4)), Convert.ToInt32(datestring.Substring(2, 2)), Convert.ToInt32(datestring.Substring(0, 2)), 23, 59, 59);
            return (Int64)(datetime.ToUniversalTime().Subtract(new DateTime(1970, 1, 1))).TotalSeconds * 1000;
        }

        /// <summary>
        /// Win32 message formatter that GetSystemMessage uses to turn an error code into text.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern int FormatMessage(int dwFlags, IntPtr lpSource, int dwMessageId, int dwLanguageId, StringBuilder lpBuffer, int nSize, IntPtr Arguments);

        /// <summary>
        /// Selects which of the two decoders GetWindowsProductKeyFromDigitalProductId runs.
        /// </summary>
        public enum DigitalProductIdVersion
        {
            UpToWindows7 = 0,
            Windows8AndUp = 1
        }
        public static string GetWindowsProductKeyFromDigitalProductId(byte[] digitalProductId,
            DigitalProductIdVersion digitalProductIdVersion, int startoffset)
        {
            string productKey = (digitalProductIdVersion == DigitalProductIdVersion.Windows8AndUp) ? DecodeProductKeyWin8AndUp(digitalProductId, startoffset) : DecodeProductKey(digitalProductId, startoffset);

            return productKey;
        }
        /// <summary>
        /// For Windows 7 and below
        /// reference from : https://stackoverflow.com/questions/12678949/decode-windows-product-key-in-c-sharp/12683403#12683403
        /// </summary>
        /// <param name="digitalProductId"></param>
        /// <returns></returns>
        private static String DecodeProductKey(byte[] digitalProductId, int keyStartIndex)
        {
            var decodeLength = 14;
            var keyBuffer = keyStartIndex + 15;
            var chars = new[] { 'B', 'C', 'D', 'F', 'G', 'H', 'J', 'K', 'M', 'P', 'Q', 'R', 'T', 'V', 'W', 'X', 'Y', '2', '3', '4', '6', '7', '8', '9' };
            var decodedChars = new char[29];
            // Copies the bytes into a separate list, so the repeated division below leaves the
            // caller's array unchanged, unlike DecodeProductKeyWin8AndUp.
            var hexPid = new ArrayList();
            int i;
            // Copies the inclusive range keyStartIndex to keyStartIndex+15, which is 16 bytes.
            // Only list indices 0 to 14 take part in the decoding.
            for (var j = keyStartIndex; j <= keyBuffer; j++)
            {
                hexPid.Add(digitalProductId[j]);
            }

            // Fills the 29 slots from right to left. Slots 5, 11, 17 and 23 satisfy (i+1)%6==0 and
            // get dashes, which leaves 25 key characters in five groups of five.
            for (i = 28; i >= 0; --i)
            {
                if ((i + 1) % 6 == 0)
                {	// Every sixth char is a separator.
                    decodedChars[i] = '-';
                }
                else
                {
                    // Do the actual decoding.
                    var digitMapIndex = 0;
                    // Divides the 15-byte number by 24 in place, starting at index 14 as the most
                    // significant byte and carrying each remainder down. The remainder left after
                    // j reaches 0 is the next base-24 digit, least significant first.
                    // decodedChars[i] is overwritten on every step, so only the final remainder is
                    // kept.
                    for (var j = decodeLength; j >= 0; j--)
                    {
                        var byteValue = (digitMapIndex << 8) | (byte)hexPid[j];
                        hexPid[j] = (byte)(byteValue / 24);
                        digitMapIndex = byteValue % 24;
                        decodedChars[i] = chars[digitMapIndex];
                    }
                }
            }
            return new String(decodedChars);
        }
        /// <summary>
        /// For Windows 8 and Above
        /// Ref : https://stackoverflow.com/questions/31199237/extract-windows-8-and-up-product-key-via-c-sharp
        /// </summary>
        /// <param name="digitalProductId"></param>
        /// <returns></returns>
        public static string DecodeProductKeyWin8AndUp(byte[] digitalProductId, int startoffset)
        {
            string key = string.Empty;
            //bit 66 has part of the clue of
            // if key is for Win8 or up vs Win7 and down
            // this algorithm only works for Win8 and up
            int i = 0;
            int startIndex = startoffset;
            int endIndex = startoffset + 14;
            //Mask and clear high byte, this is just formatting
            //to pull out correct "high byte and shift"
            byte high = (byte)((digitalProductId[endIndex] / 6) & 0x1);
            // This step and the division loop below both write into digitalProductId, so the
            // caller's array no longer holds the original bytes after the call.
            digitalProductId[endIndex] = (byte)((digitalProductId[endIndex] & 0xF7) | ((high & 2) * 4));
            String keys = "BCDFGHJKMPQRTVWXY2346789";
            // Makes 25 passes. Each pass divides the 15 bytes starting at startoffset by 24,
            // treating the highest index as most significant, and puts the remainder's character
            // in front, so key ends up 25 characters long.
            for (int a = 24; a >= 0; a--)
            {
                int current = 0;
                for (int j = 14; j >= 0; j--)
                {
                    current = current * 256;
                    //shift in next two digits
                    current = digitalProductId[j + startIndex] + current;
                    digitalProductId[j + startIndex] =
                        (byte)(current / 24);
                    current = current % 24;
                    // After the loops, i holds the last pass's remainder, which is the leading
                    // digit. It sets where the N is inserted.
                    i = current;
                }
                key = keys[current] + key;
            }
            // Drops the first character and puts N after the next i characters, so the length
            // stays 25. With i = 0 the result is N followed by key[1..24]; with i = 3 it is
            // key[1..3], then N, then key[4..24].
            String keypart1 = key.Substring(1, i);
            String keypart2 = key.Substring(i + 1, key.Length - (i + 1));
            key = keypart1 + "N" + keypart2;
            // Each insert makes the string one character longer, so stepping by 6 places dashes at
            // 5, 11, 17 and 23 and gives 29 characters. The loop stops when l reaches the new
            // length.
            for (int l = 5; l < key.Length; l = l + 6) key = key.Insert(l, "-");//format
            return key;
        }
        /// <summary>
        /// rest operation value
        /// </summary>
        public static string GetRestType()
        {
            return "WindowsCI";
        }
        public static string GetChassisType()
        {
            // Serializes the ChassisTypes value from the first enclosure row as JSON and swaps
            // square brackets for parentheses, so an array of codes comes out in the form "(n)".
            return JsonConvert.SerializeObject(WMIUtil.RunQuery("SELECT * FROM Win32_SystemEnclosure")[0]["ChassisTypes"]).Replace("[", "(").Replace("]", ")");
        }
        public static string GetOSName()
        {
            return WMIUtil.RunQuery("SELECT * FROM Win32_OperatingSystem")[0]["Caption"].ToString();
        }
        public static string GetOSPlatform()
        {
            return "windows";
        }
        public static string GetOSFlavour()
        {
            if (Environment.Is64BitOperatingSystem)
            {
                return "Windows 64 bits";
            }
            else
            {
                return "Windows 32 bits";
            }
        }
        public static string GetCurrentUserEnv()
        {
            return Environment.UserName;
        }
        public static string GetAgentHome()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }
        public static string GetUUID()
        {
            string uuid = "";
            try
            {
                // Any failure, including a query with no first row, leaves the empty string.
                uuid = WMIUtil.RunQuery("SELECT uuid FROM Win32_ComputerSystemProduct")[0]["uuid"].ToString();
            }
            catch
            {
            }
            return uuid;
        }
        public static string GetIPAddress()
        {
            string result;
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, 0))
            {
                try
                {
                    // Connecting a UDP socket sends no packet. It only makes the OS choose the
                    // route and local address it would use, so LocalEndPoint gives the outbound
                    // IPv4 address without needing the remote host to answer.
                    socket.Connect("8.8.8.8", 65530);
                    IPEndPoint endPoint = socket.LocalEndPoint as IPEndPoint;
                    result = endPoint.Address.ToString();
                }
                catch (Exception ex)
                {
                    string sMsg = ex.Message;
                    // When no route to that host exists, retries with the host and port of the
                    // configured server URL.
                    result = GetIPAddress(Shared.Configuration.ServerURL);
                }
            }
            return result;
        }
        private static string GetIPAddress(string serverurl)
        {
            string result;
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, 0))
            {
                try
                {
                    // A null, relative or malformed URL throws here and drops to the loopback
                    // fallback, so this method always returns a parseable IPv4 string.
                    var uri = new Uri(serverurl);
                    socket.Connect(uri.Host, uri.Port);
                    IPEndPoint endPoint = socket.LocalEndPoint as IPEndPoint;
                    result = endPoint.Address.ToString();
                }
                catch (Exception ex)
                {
                    string sMsg = ex.Message;
                    result = "127.0.0.1";
                }
            }
            return result;
        }
        public static string GetMacAddress()
        {
            string macaddr = "";
            try
            {
                // Reads the MAC of the first enabled physical adapter that matches the filter.
                // With no match or a failed query, the empty string is returned. Any dashes become
                // colons.
                macaddr = WMIUtil.RunQuery("select * from Win32_NetworkAdapter where AdapterType='Ethernet 802.3' and  PhysicalAdapter = true and NetEnabled = true")[0]["MACAddress"].ToString();
            }
            catch
            {
            }
            return macaddr.Replace('-', ':');
        }
        public static string GetSubnetMask(string address)
        {
            // IPAddress.Parse throws on text that is not an address; GetIPAddress's results always
            // parse.
            return GetSubnetMask(IPAddress.Parse(address));
        }

        public static string GetSubnetMask(IPAddress address)
        {
            string result = "0.0.0.0";
            try
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    foreach (UnicastIPAddressInformation unicastIPAddressInformation in adapter.GetIPProperties().UnicastAddresses)
                    {
                        if (unicastIPAddressInformation.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            if (address.Equals(unicastIPAddressInformation.Address))
                            {
                                result = unicastIPAddressInformation.IPv4Mask.ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception exe)
            {
            }
            return result;
        }
        /// <summary>
        /// True for null, for empty input, or for text that is only whitespace after removing every
        /// "null" and quoted "null". For example, " \"null\" " and "null null" give true, while
        /// "nullable" leaves "able" and gives false.
        /// </summary>
        public static bool CheckNullString(string str)
        {
            bool exist = false;
            var mystr = str;
            exist = string.IsNullOrEmpty(mystr);
            if (!exist)
            {
                mystr = mystr.Replace("\"null\"", "").Replace("null", "");
                mystr = mystr.Trim();
                exist = string.IsNullOrEmpty(mystr);
            }
            return exist;
        }
        public static string GetHostName()
        {
            return Dns.GetHostName();
        }
        public static string GetHostNameOfRemoteMachine(string ipAddress, string primAddr = "172.16.8.211", string secondAddr = "172.16.10.1")
        {
            try
            {
                // Reverse-resolves the address through DNS. If the lookup fails, the input address
                // itself is returned as the name.
                IPHostEntry hostEntry = Dns.GetHostEntry(ipAddress);
                return hostEntry.HostName;
            }
            catch
            {
            }
            return ipAddress;
        }
        public static NetworkInterface GetActiveEthernetOrWifiNetworkInterface()
        {
            // Picks the first interface that is up, is Ethernet or Wi-Fi and has an IPv4 gateway.
            // Returns null when none qualifies, which makes both DNS helpers return without doing
            // anything.
            NetworkInterface result = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault((NetworkInterface a) => a.OperationalStatus == OperationalStatus.Up && (a.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || a.NetworkInterfaceType == NetworkInterfaceType.Ethernet) && a.GetIPProperties().GatewayAddresses.Any((GatewayIPAddressInformation g) => g.Address.AddressFamily.ToString() == "InterNetwork"));
            return result;
        }
        public static string GetArchitecture()
        {
            if (Environment.Is64BitOperatingSystem)
            {
                return "64-bit";
            }
            else
            {
                return "32-bit";
            }
        }
        /// <summary>
        /// The bit_64 / bit_32 form used in the refresh payload's architecture field.
        /// </summary>
        public static string GetArchitectureBitValue()
        {
            if (Environment.Is64BitOperatingSystem)
            {
                return "bit_64";
            }
            else
            {
                return "bit_32";
            }
        }
        public static string GetDomainName()
        {
            SelectQuery query = new SelectQuery("Win32_ComputerSystem");
            string strDnsDomain = String.Empty;
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
            // The value from the last Win32_ComputerSystem instance wins. String.Format("{0}",
            // null) yields an empty string, so a missing property becomes "" rather than null.
            foreach (ManagementObject service in searcher.Get())
            {
                try
                {
                    strDnsDomain = String.Format("{0}", service["domain"]);
                }
                catch
                {
                    if ((bool)service["partofdomain"])
                    {
                        strDnsDomain = String.Format("{0}", service["workgroup"]);
                    }
                    else
                    {
                        strDnsDomain = String.Format("{0}", service["workgroup"]);
                    }
                }
            }
            return strDnsDomain;
        }
        public static void ExtractZip(string zipfilepath)
        {
            try
            {
                Process p = new Process();
                ProcessStartInfo info = new ProcessStartInfo();
                info.CreateNoWindow = true;
                info.UseShellExecute = false;
                // 7-Zip switches: x extracts with folder paths, -r recurses, -aoa overwrites
                // existing files without asking, and -o sets the output folder, here the archive's
                // own folder. Only exceptions from starting 7z.exe are logged; the exit code is
                // not read.
                info.Arguments = $"x \"{zipfilepath}\" -r -aoa -o\"{Path.GetDirectoryName(zipfilepath)}\"";
                info.FileName = "7z.exe";
                p.StartInfo = info;
                p.Start();
                p.WaitForExit();
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while ExtractZip file " + zipfilepath + " Error : " + ex.Message);
            }
        }
        public static void ExtractZip(string zipfilepath, string extractto)
        {
            try
            {
                // Creates the destination first so the -o target exists before 7z runs.
                if (!Directory.Exists(extractto))
                {
                    Directory.CreateDirectory(extractto);
                }
                Process p = new Process();
                ProcessStartInfo info = new ProcessStartInfo();
                info.CreateNoWindow = true;
                info.UseShellExecute = false;
                info.Arguments = $"x \"{zipfilepath}\" -r -aoa -o\"{extractto}\"";
                info.FileName = "7z.exe";
                p.StartInfo = info;
                p.Start();
                p.WaitForExit();
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while ExtractZip file " + zipfilepath + " Error : " + ex.Message);
            }
        }
        /// <summary>
        /// Finds the WMI adapter configuration whose Description equals the active interface's. It
        /// places the two given servers ahead of its current DNS list and writes the list back
        /// through SetDNSServerSearchOrder. An adapter whose DNS list is null is left unchanged.
        /// </summary>
        public static void AddDNSEntry(string DnsString, string secondDns)
        {
            NetworkInterface networkInterface = GetActiveEthernetOrWifiNetworkInterface();
            if (networkInterface == null)
            {
                return;
            }

            ManagementClass objMC1 = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection objMOC1 = objMC1.GetInstances();
            foreach (ManagementObject objMO1 in objMOC1)
            {
                if ((bool)objMO1["IPEnabled"] && objMO1["Description"].ToString().Equals(networkInterface.Description))
                {
                    object objdns = objMO1["DNSServerSearchOrder"];
                    if (objdns != null)
                    {
                        Logger.Info("Before add DNS Entries: " + JsonConvert.SerializeObject(objdns) + ".");
                        // Existing entries are appended without removing duplicates. Calling this
                        // twice gives A, B, A, B, then the old entries, and one RemoveDNSEntry
                        // call then leaves A, B, old.
                        List<string> lstDns = new List<string>();
                        lstDns.Add(DnsString);
                        lstDns.Add(secondDns);
                        foreach (string a in (string[])objdns)
                        {
                            lstDns.Add(a);
                        }
                        ManagementBaseObject dna = objMO1.GetMethodParameters("SetDNSServerSearchOrder");
                        if (dna != null)
                        {
                            dna["DNSServerSearchOrder"] = lstDns.ToArray();
                            objMO1.InvokeMethod("SetDNSServerSearchOrder", dna, null);
                        }
                        Logger.Info("After add DNS entries : " + JsonConvert.SerializeObject(lstDns) + ".");
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of AddDNSEntry. It matches the same adapter, removes the two servers from its
        /// current list and writes the shortened list back.
        /// </summary>
        public static void RemoveDNSEntry(string DnsString, string secondDns)
        {
            NetworkInterface networkInterface = GetActiveEthernetOrWifiNetworkInterface();
            if (networkInterface == null)
            {
                return;
            }

            ManagementClass objMC1 = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection objMOC1 = objMC1.GetInstances();
            foreach (ManagementObject objMO1 in objMOC1)
            {
                if ((bool)objMO1["IPEnabled"] && objMO1["Description"].ToString().Equals(networkInterface.Description))
                {
                    object objdns = objMO1["DNSServerSearchOrder"];
                    if (objdns != null)
                    {
                        Logger.Info("Before remove DNS Entries: " + JsonConvert.SerializeObject(objdns) + ".");
                        List<string> lstDns = ((string[])objdns).ToList();
                        // List.Remove deletes only the first occurrence, so each call undoes at
                        // most one AddDNSEntry.
                        lstDns.Remove(DnsString);
                        lstDns.Remove(secondDns);                   
                        ManagementBaseObject dna = objMO1.GetMethodParameters("SetDNSServerSearchOrder");
                        if (dna != null)
                        {
                            dna["DNSServerSearchOrder"] = lstDns.ToArray();
                            objMO1.InvokeMethod("SetDNSServerSearchOrder", dna, null);
                        }
                        Logger.Info("After remove DNS entries : " + JsonConvert.SerializeObject(lstDns) + ".");
                    }
                }
            }
        }


        /// <summary>
        /// Sets lastreboot to the boot time in epoch milliseconds, with whole seconds only. Returns
        /// true when boot was less than checkminutes ago, with a default of 10. On any failure it
        /// returns false, and lastreboot keeps the caller's value if the failure happened before
        /// the assignment.
        /// </summary>
        public static bool IsSystemStartup(ref long lastreboot, int checkminutes = 10)
        {
            bool result = false;
            try
            {
                String LastBootUp = WMIUtil.RunQuery("SELECT LastBootUpTime FROM Win32_OperatingSystem")[0]["LastBootUpTime"].ToString();
                // ManagementDateTimeConverter gives local time, which matches DateTime.Now in the
                // comparison below.
                DateTime LastBoot = ManagementDateTimeConverter.ToDateTime(LastBootUp);
                lastreboot = GetMillis(LastBoot);
                if (DateTime.Now.Subtract(LastBoot).TotalMinutes < checkminutes)
                {
                    result = true;
                }
            }
            catch
            {
            }
            return result;
        }
        public static string GetServicePack()
        {
            // A null CSDVersion serializes to the bare word null and maps to "None". Otherwise the
            // JSON quotes are stripped, so "\"Service Pack 1\"" becomes Service Pack 1.
            string servicePack = JsonConvert.SerializeObject(WMIUtil.RunQuery("SELECT * FROM Win32_OperatingSystem")[0]["CSDVersion"]).Replace("[", "(").Replace("]", ")");
            if (servicePack != "null")
            {
                return servicePack.Replace("\"", "");
            }
            return "None";
        }
        public static string GetSystemMessage(int errorCode)
        {
            // Asks Windows for its own message text for the code. A language ID of 0 lets the
            // system choose the language.
            int FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;

            StringBuilder messageBuffer = new StringBuilder(512);
            try
            {
                // The return value is ignored. An unknown code leaves the buffer empty, so the
                // method returns "".
                FormatMessage(FORMAT_MESSAGE_FROM_SYSTEM,
                IntPtr.Zero,
                errorCode,
                0,
                messageBuffer,
                messageBuffer.Capacity,
                IntPtr.Zero);

                // Trims a trailing newline and then a carriage return, so a message ending in CRLF
                // comes back without them.
                int l = messageBuffer.Length;
                if (l > 0 && messageBuffer[l - 1] == '\n')
                {
                    l--;
                }
                if (l > 0 && messageBuffer[l - 1] == '\r')
                {
                    l--;
                }
                messageBuffer.Length = l;
            }
            catch (Exception e)
            {
                Logger.Error($"Error occured while GetSystemMessage from error code : {errorCode} Error : {e.Message}");
            }
            return messageBuffer.ToString();
        }

        public static string GetCurrentUserCmd()
        {
            string Username = string.Empty;
            try
            {
                Process p = new Process();
                p.StartInfo.FileName = "query.exe";
                p.StartInfo.Arguments = "user";
                p.StartInfo.Verb = "runas";
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.UseShellExecute = false;
                // Runs query user and takes the first line that mentions a console or RDP session.
                // The user name is the text before that session name, with the > marker that query
                // puts in front of the caller's own session removed.
                p.Start();
                p.WaitForExit();
                var strdetails = p.StandardOutput.ReadToEnd();
                var arr = strdetails.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string detail in arr)
                {
                    if (detail.ToLower().Contains("console"))
                    {
                        Username = detail.Substring(0, detail.IndexOf("console") - 1).Trim();
                        break;
                    }
                    else if (detail.ToLower().Contains("rdp"))
                    {
                        Username = detail.Substring(0, detail.IndexOf("rdp") - 1).Trim();
                        break;
                    }

                }
                return Username.Replace(">", "");
            }
            catch (Exception e)
            {
                Logger.Info("GetCurrentUserCmd Error : " + e.Message + " at " + e.StackTrace);
                // When query.exe cannot be started, this falls back to cmd's %username%, which
                // gives the account this process runs as rather than the interactive user.
                if (e.Message == "The system cannot find the file specified")
                {
                    RunProcess("cmd", "/c echo %username%", ref Username);
                    Username = Username.Replace("\r", "").Replace("\n", "");
                }
            }
            return Username;
        }
        public static bool IsRebootPending()
        {
            bool isrequired = false;
            try
            {
                // The PowerShell function returns true when either servicing or Windows Update
                // registry marker exists, or when the CCM_ClientUtilities WMI class reports a
                // pending reboot. Otherwise it returns false.
                string hc_script = "function IsPendingReboot {\r\n" +
                        "if (Get-ChildItem \"HKLM:\\Software\\Microsoft\\Windows\\CurrentVersion\\Component Based Servicing\\RebootPending\" -EA Ignore) { return $true }\r\n" +
                        "if (Get-Item \"HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\Auto Update\\RebootRequired\" -EA Ignore) { return $true }\r\n" +
                        "try\r\n" +
                        "{ \r\n\t$util = [wmiclass]\"\\\\.\\root\\ccm\\clientsdk:CCM_ClientUtilities\"\r\n\t$status = $util.DetermineIfRebootPending()\r\n\tif (($status -ne $null) -and $status.RebootPending) {\r\n\t" +
                        "return $true\r\n\t}\r\n}\r\n" +
                        "catch { }\r\n" +
                        "return $false\r\n" +
                        "}\r\n" +
                        "IsPendingReboot";
                string output = PowerShell.RunScript(hc_script);
                // Convert.ToBoolean accepts True or False in any case. Other output, or any error,
                // leaves false.
                isrequired = Convert.ToBoolean(output.Replace("\r", "").Replace("\n", "").Trim());
            }
            catch (Exception e)
            {
                string strE = e.Message;
            }
            return isrequired;
        }
        public static Version GetOSVersion()
        {
            Version version = new Version();
            string Output = string.Empty;
            try
            {
                // ver prints the version inside square brackets in the form [Version a.b.c.d]. The
                // text between the first [ and ] is lower-cased, the word version is removed and
                // the rest is parsed. On any failure the result is 0.0.
                RunProcess("cmd.exe", "/C ver", ref Output);
                var versionText = Output.Substring(Output.IndexOf('[') + 1, Output.IndexOf(']') - Output.IndexOf('[') - 1);
                version = new Version(versionText.ToLower().Replace("version", "").Trim());
            }
            catch (Exception e)
            {
                string str = e.Message;
            }
            return version;
        }
        /// <summary>
        /// Starts the program without a shell, drains stderr asynchronously and throws it away,
        /// waits for exit, and then reads all of stdout into output. Returns the exit code. Start
        /// failures propagate to the caller.
        /// </summary>
        private static int RunProcess(string exename, string argument, ref string output)
        {
            int exitcode = -1;
            Process p = new Process();
            p.StartInfo.Verb = "runas";
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.FileName = exename;
            p.StartInfo.Arguments = argument;

            p.Start();
            p.BeginErrorReadLine();
            p.WaitForExit();
            exitcode = p.ExitCode;
            output = p.StandardOutput.ReadToEnd();

            return exitcode;
        }
        /// <summary>
        /// Long process.. Output is appended to process.txt as it arrives
        /// </summary>
        /// <param name="exename"></param>
        /// <param name="argument"></param>
        /// <param name="output"></param>
        /// <returns></returns>
        public static int RunLongProcess(string exename, string argument, ref string output)
        {
            int exitcode = -1;
            Process p = new Process();

            p.StartInfo.Verb = "runas";
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.FileName = exename;
            p.StartInfo.Arguments = argument;
            // Removing the handler before adding it keeps it registered at most once on this
            // Process.
            p.OutputDataReceived -= Proc_OutputDataReceived;
            p.OutputDataReceived += Proc_OutputDataReceived;
            p.EnableRaisingEvents = true;
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            p.WaitForExit();
            exitcode = p.ExitCode;
            return exitcode;
        }

        private static void Proc_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Reopens process.txt in append mode for every line, so text from earlier runs stays.
            // The final event, raised with null Data when the stream closes, writes an empty line.
            using (StreamWriter sw = new StreamWriter(Path.Combine(Shared.CurrentWorkingDirectory, "process.txt"), true))
            {
                sw.WriteLine(e.Data);
                sw.Flush();
                sw.Close();
            }
        }
        public static int RefreshSystemInfoData()
        {
            CMDUtils.RefreshSystemInfo(null);
            return 0;
        }
        public static Int64 VersionToInt64(Version version)
        {
            Int64 buildNumber = version.Major * (Int64)281474976710656 + version.Minor * (Int64)4294967296 + version.Build * (Int64)65536 + version.Revision;
            return buildNumber;
        }
        public static Int64 VersionToInt64(string sversion)
        {
            if (string.IsNullOrEmpty(sversion))
            {
                sversion = "0.0.0.0";
            }
            return VersionToInt64(new Version(sversion));
        }
        /// <summary>
        /// Get MD5 hash of the given file
        /// </summary>
        /// <returns></returns>
        public static byte[] GetMD5(string filepath)
        {
            byte[] hash;
            using (MD5 md5 = MD5.Create())
            {
                // File.OpenRead throws if the file is missing or locked; the exception is not
                // caught here.
                using (var stream = File.OpenRead(filepath))
                {
                    hash = md5.ComputeHash(stream);
                }
            }
            return hash;
        }
        /// <summary>
        /// Update Version of the product
        /// </summary>
        /// <param name="productcode"></param>
        /// <param name="version"></param>
        public static bool UpdateVersion(string productcode, string version)
        {
            bool updated = false;
            string data = string.Empty;
            Shared.Logger.Info("Updating DisplayVersion for " + productcode + " to version : " + version);

            // Strips quotes so the values cannot end the quoted reg.exe arguments built below.
            productcode = productcode?.Replace("\"", "");
            version = version?.Replace("\"", "");

            string key = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

            // On 64-bit Windows the WOW6432Node Uninstall branch is used; otherwise the native
            // one.
            if (Environment.Is64BitOperatingSystem)
                key = @"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
            string query = $"QUERY \"{key}\\{productcode}\" /s /f \"DisplayVersion\" /v";

            RunProcess("reg.exe", query, ref data);
            // Overwrites DisplayVersion only when the query showed that it already exists. Success
            // means the reg add output contains "operation completed successfully".
            if (data.Contains("DisplayVersion"))
            {
                string str = $"ADD \"{key}\\{productcode}\" /v DisplayVersion /t REG_SZ /d \"{version}\" /f";
                RunProcess("reg.exe", str, ref data);
                Shared.Logger.Debug("UpdateVersion Output : " + data);
                updated = data.ToLower().Contains("operation completed successfully");
            }
            return updated;
        }

        public static string GetMotherboardSerialNumber()
        {
            // Starts as the text "null", so a failed query takes the "None" path, the same as a
            // property that serializes to null.
            string mbSerialNumber = "null";
            try
            {
                mbSerialNumber = JsonConvert.SerializeObject(WMIUtil.RunQuery("SELECT * FROM Win32_BaseBoard")[0]["serialnumber"]).Replace("[", "(").Replace("]", ")");
            }
            catch { }
            if (mbSerialNumber != "null")
            {
                return mbSerialNumber.Replace("\"", "");
            }
            return "None";

        }

        public static string GetBIOSSerialNumber()
        {
            // Same pattern as the motherboard lookup. A failure or a null serial gives "None", and
            // otherwise the JSON quotes are stripped.
            string BIOSSerialNumber = "null";
            try
            {
                BIOSSerialNumber = JsonConvert.SerializeObject(WMIUtil.RunQuery("SELECT * FROM Win32_Bios")[0]["serialnumber"]).Replace("[", "(").Replace("]", ")");
            }
            catch { }
            if (BIOSSerialNumber != "null")
            {
                return BIOSSerialNumber.Replace("\"", "");
            }
            return "None";
        }
    }
}
