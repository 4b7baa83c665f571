/*
 * Container for result lists keyed by WMI-style class names, one list per class such as Win32_Bios
 * or Win32_Processor. It also holds errors, two licensing lists, a missingprops object and four
 * identity strings. The type is internal and has no logic.
 */
using DiscoveryService.Extensions;
using DiscoveryService.Operations;
using DiscoveryService.Utils;
using log4net;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text.Json;

namespace DiscoveryService.DTO
{
    internal class GoResultData
    {
        /// <summary>
        /// No JsonProperty attributes rename these properties, so each binds to a key spelled like
        /// its own name; renaming a property changes which key it reads.
        /// </summary>
        public List<Win32BaseBoard> Win32_BaseBoard { get; set; }
        public List<Win32Bios> Win32_Bios { get; set; }
        public List<Win32CacheMemory> Win32_CacheMemory { get; set; }
        public List<Win32ComputerSystem> Win32_ComputerSystem { get; set; }
        public List<Win32ComputerSystemProduct> Win32_ComputerSystemProduct { get; set; }
        public List<Win32DesktopMonitor> Win32_DesktopMonitor { get; set; }
        public List<Win32Keyboard> Win32_Keyboard { get; set; }
        public List<Win32LogicalDisk> Win32_LogicalDisk { get; set; }
        public List<Win32MotherboardDevice> Win32_MotherboardDevice { get; set; }
        public List<Win32NetworkAdapter> Win32_NetworkAdapter { get; set; }
        public List<Win32NetworkAdapterConfiguration> Win32_NetworkAdapterConfiguration { get; set; }
        public List<Win32OperatingSystem> Win32_OperatingSystem { get; set; }
        public List<Win32PhysicalMemory> Win32_PhysicalMemory { get; set; }
        public List<Win32_PointingDevice> Win32_PointingDevice { get; set; }
        public List<Win32Processor> Win32_Processor { get; set; }
        public List<Win32Product> Win32_Product { get; set; }
        public List<Win32Share> Win32_Share { get; set; }
        public List<Win32SystemEnclosure> Win32_SystemEnclosure { get; set; }
        public List<Win32UserAccount> Win32_UserAccount { get; set; }
        public List<Win32Diskdrive> Win32_DiskDrive { get; set; }
        public List<WmiMonitorID> WmiMonitorID { get; set; }
        public List<Error> errors { get; set; }
        public List<Softwarelicensingproduct> softwarelicensingproduct { get; set; }
        public List<Softwarelicensingservice> softwarelicensingservice { get; set; }
        public Missingprops missingprops { get; set; }
        /// <summary>
        /// The four identity strings default to empty strings, not null, so they can be compared or
        /// concatenated without null checks; the lists have no default and stay null when absent.
        /// </summary>
        public string domainName { get; set; } = "";
        public string ipAddress { get; set; } = "";
        public string macAddress { get; set; } = "";
        public string serialNumber { get; set; } = "";
    }

}
