/*
 * Settable property bag for a scan request; sccmNodesToBeScanned is an untyped object and pollerId
 * is a long, unlike the SccmNode list and int pollerId in DiscoveredDataToSend.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class IPDataInput
    {
        public int? networkId { get; set; }
        public string uuid { get; set; }
        public string scanPurpose { get; set; }
        public bool? addAssetInCmdb { get; set; }
        public List<string> nodesToBeScanned { get; set; }
        public object sccmNodesToBeScanned { get; set; }
        public bool icmpUpdate { get; set; }
        public long pollerId { get; set; }
        public long discoveryTimestamp { get; set; }
        public bool sccmCall { get; internal set; }
    }
}
