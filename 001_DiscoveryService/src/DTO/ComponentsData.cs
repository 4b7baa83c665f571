/*
 * Groups inventory rows by WMI class, one list per class, bound from JSON by Newtonsoft.Json. Most
 * lists bind by their own property name, but some JSON keys are whole query texts, so the payload
 * key must match that text exactly. A class that is absent from the payload leaves its list null.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class ComponentsData
    {
        public List<Win32OperatingSystem> Win32_OperatingSystem { get; set; }
        public List<Win32SystemEnclosure> Win32_SystemEnclosure { get; set; }
        public List<Win32PhysicalMemory> Win32_PhysicalMemory { get; set; }
        public List<Win32Processor> Win32_Processor { get; set; }
        /// <summary>
        /// Binds only when the payload key equals this query text character for character, spacing
        /// and quotes included.
        /// </summary>
        [JsonProperty("Win32_NetworkAdapter where AdapterType='Ethernet 802.3' and PhysicalAdapter = true")]
        public List<Win32NetworkAdapter> Win32NetworkAdapter { get; set; }
        public List<Win32LogicalDisk> Win32_LogicalDisk { get; set; }
        public List<Win32Product> Win32_Product { get; set; }
        [JsonProperty("Win32_UserAccount where localaccount=true")]
        public List<Win32UserAccount> Win32UserAccount { get; set; }
        public List<Win32ComputerSystem> Win32_ComputerSystem { get; set; }
        /// <summary>
        /// This property has an internal setter, as do WmiMonitorID, Win32_Share and
        /// Win32_UserAccount. Newtonsoft.Json skips such setters by default when reading, so these
        /// lists stay null after deserialization unless code here sets them.
        /// </summary>
        public List<Win32Diskdrive> Win32_diskdrive { get; internal set; }
        public List<Win32BaseBoard> Win32_BaseBoard { get; set; }
        public List<Win32MotherboardDevice> Win32_MotherboardDevice { get; set; }
        public List<Win32ComputerSystemProduct> Win32_ComputerSystemProduct { get; set; }
        public List<Win32Bios> Win32_Bios { get; set; }
        public List<Win32NetworkAdapterConfiguration> Win32_NetworkAdapterConfiguration { get; set; }
        public List<Win32Keyboard> Win32_Keyboard { get; set; }
        public List<Win32_PointingDevice> Win32_PointingDevice { get; set; }
        public List<Win32DesktopMonitor> Win32_DesktopMonitor { get; set; }
        public List<WmiMonitorID> WmiMonitorID { get; internal set; }
        public List<Win32CacheMemory> Win32_CacheMemory { get; set; }
        public List<Softwarelicensingservice> softwarelicensingservice { get; set; }
        [JsonProperty("softwarelicensingproduct where productkeyid like '%-%' and description like '%windows%'")]
        public List<Softwarelicensingproduct> Softwarelicensingproduct { get; set; }
        public List<Win32Share> Win32_Share { get; internal set; }
        /// <summary>
        /// Separate from Win32UserAccount above: that list binds to the filtered query key, and
        /// this one to the plain class name.
        /// </summary>
        public List<Win32UserAccount> Win32_UserAccount { get; internal set; }
    }
}
