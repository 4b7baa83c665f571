/*
 * Defines the JSON shapes used for discovery results. DiscoverDataInput holds one machine's
 * identity fields, an error list and typed component data. The VMware variant has no
 * biosSerialNumber and keeps componentsData as a plain object, so any component structure can be
 * carried. Root describes a batch upload: network, command uuid, scan purpose, nodes scanned,
 * timestamp, poller ID, final-call flag and a list of configuration items.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class DiscoverDataInput
    {
        public string type { get; set; }
        public string ipAddress { get; set; }
        public string subnetMask { get; set; }
        public string hostName { get; set; }
        public string domainName { get; set; }
        public string macAddress { get; set; }
        public string uuid { get; set; }
        public string serialNumber { get; set; }
        public string biosSerialNumber { get; set; }
        public string chasisType { get; set; }
        public List<Error> errors { get; set; }
        public ComponentsData componentsData { get; set; }
    }

    public class DiscoverDataInputVmware
    {
        public string type { get; set; }
        public string ipAddress { get; set; }
        public string subnetMask { get; set; }
        public string hostName { get; set; }
        public string domainName { get; set; }
        public string macAddress { get; set; }
        public string uuid { get; set; }
        public string serialNumber { get; set; }
        public string chasisType { get; set; }
        public List<Error> errors { get; set; }
        /// <summary>
        /// Typed as object, so the serializer writes whatever runtime type is assigned here.
        /// </summary>
        public object componentsData { get; set; }
    }

    public class Root
    {
        public int networkId { get; set; }
        public string uuid { get; set; }
        public string scanPurpose { get; set; }
        public bool addAssetInCmdb { get; set; }
        public List<string> nodesToBeScanned { get; set; }
        public bool icmpUpdate { get; set; }
        public long discoveryTimestamp { get; set; }
        public int pollerId { get; set; }
        public bool finalCall { get; set; }
        /// <summary>
        /// Items are untyped, so records of different shapes can share one list.
        /// </summary>
        public List<object> ciList { get; set; }
    }
}
