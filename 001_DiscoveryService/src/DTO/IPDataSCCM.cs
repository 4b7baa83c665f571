/*
 * IPDataSCCM wraps a list of SccmNode pairs, each an IP address string and a resource id.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class IPDataSCCM
    {
        public List<SccmNode> sccmNodes { get; set; }
    }

    public class SccmNode
    {
        public string ipAddress { get; set; }
        public int resourceId { get; set; }
    }
}
