/*
 * CiList pairs a type with an IP address, and PingableAssetInput carries scan identifiers together
 * with a list of those entries and a finalCall flag.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class CiList
    {
        public string type { get; set; }
        public string ipAddress { get; set; }
    }

    public class PingableAssetInput
    {
        public int? networkId { get; set; }
        public string uuid { get; set; }
        public string scanPurpose { get; set; }
        public bool? addAssetInCmdb { get; set; }
        public List<string> nodesToBeScanned { get; set; }
        public bool icmpUpdate { get; set; }
        public long discoveryTimestamp { get; set; }
        public int pollerId { get; set; }
        public List<CiList> ciList { get; set; }
        /// <summary>
        /// finalCall has an internal setter, so only this assembly can set it.
        /// </summary>
        public bool finalCall { get; internal set; }
    }

}
