/*
 * Flat settable property bag with no behaviour; none of its list properties has an initialiser, so
 * ipList, credentialIds, excludeIpListInScan and agentType stay null until assigned.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class AgentNetworkRest
    {
        public int id { get; set; }
        public int updatedById { get; set; }
        public long updatedTime { get; set; }
        public int createdById { get; set; }
        public long createdTime { get; set; }
        public bool removed { get; set; }
        public bool inActive { get; set; }
        public bool updatebleOob { get; set; }
        public bool deleteableOob { get; set; }
        public string ipRangeType { get; set; }
        public string ipRangeStart { get; set; }
        public string ipRangeEnd { get; set; }
        /// <summary>
        /// ipList is typed List&lt;object&gt;, so each element keeps whatever runtime type it was
        /// stored with and consumers must cast it.
        /// </summary>
        public List<object> ipList { get; set; }
        public List<int> credentialIds { get; set; }
        public List<string> excludeIpListInScan { get; set; }
        public bool fetchFromDomain { get; set; }
        public List<string> agentType { get; set; }
        public int pollerId { get; set; }
        public string name { get; set; }
        public string domainControllerName { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string hostName { get; set; }
        /// <summary>
        /// port is held as a string, not a number.
        /// </summary>
        public string port { get; set; }
        public string dbName { get; set; }
        public string authenticationType { get; set; }
        public string domainName { get; set; }
        public string ou { get; set; }
        /// <summary>
        /// pollerCommunication is nullable, unlike the other flags, so a missing value stays
        /// distinct from false.
        /// </summary>
        public bool? pollerCommunication { get; set; }
        public string host { get; set; }
    }
}
