/*
 * Settable property bag for a resolved command target that nests a Network, CredentialsList
 * entries, DNS settings, an AgentNetworkRest, WOLDetail entries and a ProxyConfig.
 * DiscoveryContext's request constructor reads network, uuid and networkId from it.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class ResolveCommandTarget
    {
        public string type { get; set; }
        public string state { get; set; }
        public int? networkId { get; set; }
        public Network network { get; set; }
        public string uuid { get; set; }
        public List<CredentialsList> credentialsList { get; set; }
        public string scanPurpose { get; set; }
        /// <summary>
        /// existingIpSet is List&lt;string&gt; here, whereas Network declares a property of the
        /// same name as List&lt;object&gt;.
        /// </summary>
        public List<string> existingIpSet { get; set; }
        public List<object> existingHostSet { get; set; }
        public List<object> existingResourceIdSet { get; set; }
        /// <summary>
        /// dnsConfig and dnsConfigurationRest use two separate types that have the same five
        /// fields.
        /// </summary>
        public DnsConfig dnsConfig { get; set; }
        public bool? addAssetInCmdb { get; set; }
        public bool? scanLinuxSoftwareData { get; set; }
        public bool? enableVMDiscoveryOnHyperV { get; set; }
        /// <summary>
        /// DiscoveryContext does not read this pollerId and takes Shared.PollerId instead.
        /// </summary>
        public int pollerId { get; set; }
        public int commandId { get; set; }
        public AgentNetworkRest agentNetworkRest { get; set; }
        public DnsConfigurationRest dnsConfigurationRest { get; set; }
        public List<WOLDetail> wolDetails { get; set; }
        public string action{ get; set; }
        public int progressId { get; set; }
        public int wolport { get; set; }
        public bool optForMoreSecureCommunication { get; set; }
        public string secureAuthToken { get; set; }
        public ProxyConfig proxyConfig { get; set; }
        public List<object> ciTypesForRunningProcesses { get; set; }
        public List<object> processNametoFilterRunningProcess { get; set; }
        public Dictionary<string, string> platforms { get; set; }
        public int assetId { get; set; }
        public object patternIdsByServiceDiscoveryTaskIds { get; set; }
        public string tenantIdentifier { get; set; }
    }
}
