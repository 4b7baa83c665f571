/*
 * Plain property bags in which AgentIpData nests a list of per-address
 * AgentIpAddressStatusRestList entries next to the finalCall and createCall flags; there is no
 * logic here.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class AgentIpAddressStatusRestList
    {
        public int agentProgressDataId { get; set; }
        public string ipAddress { get; set; }
        public string platform { get; set; }
        public string arch { get; set; }
        public string osName { get; set; }
        public bool status { get; set; }
        /// <summary>
        /// errorLog has no initialiser, so it stays null until something assigns it.
        /// </summary>
        public List<string> errorLog { get; set; }
    }

    public class AgentIpData
    {
        public List<AgentIpAddressStatusRestList> agentIpAddressStatusRestList { get; set; }
        public bool finalCall { get; set; }
        public bool createCall { get; set; }
    }
}
