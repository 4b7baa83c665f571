/*
 * Two plain property bags: an AgentInstallationData holds a name and a list of Psexe entries, each
 * a type and query pair.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class Psexe
    {
        public string type { get; set; }
        public string query { get; set; }
    }

    public class AgentInstallationData
    {
        public string name { get; set; }
        public List<Psexe> psexe { get; set; }
    }
}
