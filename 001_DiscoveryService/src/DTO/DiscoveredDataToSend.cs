/*
 * Settable property bag that combines scan identifiers and node lists with a ciList of untyped
 * object entries and the completion flags finalCall and discoveryStopped.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class DiscoveredDataToSend
    {
        public int? networkId { get; set; }
        public string uuid { get; set; }
        public string scanPurpose { get; set; }
        public bool? addAssetInCmdb { get; set; }
        public List<string> nodesToBeScanned { get; set; }
        public List<SccmNode> sccmNodesToBeScanned { get; set; }
        public bool icmpUpdate { get; set; }
        public long discoveryTimestamp { get; set; }
        public int pollerId { get; set; }
        public List<object> ciList { get; set; }
        public bool finalCall { get; set; }
        public bool discoveryStopped { get; set; }
        public bool sccmCall { get; set; }
        /// <summary>
        /// networkScanData has an internal setter, so only code in this assembly can assign it.
        /// </summary>
        public Dictionary<string, object> networkScanData { get; internal set; }
        /// <summary>
        /// failedIpMap and failedResourceIdMap are public fields rather than properties and start
        /// out null.
        /// </summary>
        public Dictionary<string, List<string>> failedIpMap;
        public Dictionary<string, List<string>> failedResourceIdMap;
    }
}
