/*
 * A batch of SCCM configuration items for a network and poller, with flags marking SCCM and final
 * calls, plus the nodes still to scan.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class SCCMRoot
    {
        public List<CiListSCCM> ciList { get; set; }
        public bool finalCall { get; set; }
        public int networkId { get; set; }
        public int pollerId { get; set; }
        public bool sccmCall { get; set; }
        public List<SccmNode> sccmNodesToBeScanned { get; set; }
        public string uuid { get; set; }
    }
}
