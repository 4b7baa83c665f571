/*
 * Per-target input record that NmapDiscovery.PrepareContext creates for each address and puts in a
 * PluginConfig before Common.CreateConfigFileForGo writes it out; Newtonsoft.Json uses the
 * JsonProperty names, such as object.ip, and property names elsewhere.
 */
using System.Collections.Generic;

using DiscoveryService.DTO;

using Newtonsoft.Json;

namespace DiscoveryService.Operations
{
    public class NmapContext : IDiscoveryContext
    {        
        [JsonProperty("discovery.type")]
        public string DiscoveryType { get; set; }

        [JsonProperty("object.ip")]
        public string ObjectIp { get; set; }

        /// <summary>
        /// Both metric dictionaries start empty, so they serialize as {} rather than null when
        /// never filled.
        /// </summary>
        [JsonProperty("scalar.metrics")]
        public Dictionary<string, string> ScalarMetrics { get; set; } = new Dictionary<string, string>();

        [JsonProperty("tabular.metrics")]
        public Dictionary<string, Dictionary<string, string>> TabularMetrics { get; set; } = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// pollerId, uuid and networkId can only be set from inside this assembly.
        /// </summary>
        public int pollerId { get; internal set; }
        public bool? scanLinuxSoftwareData { get; set; }
        public bool? enableVMDiscoveryOnHyperV { get; set; }
        public string authPreference { get; set; }
        public string username {  get; set; }
        public object port { get; set; }
        public string password { get; set; }

        [JsonProperty("domain.name")]
        public string domainName {  get; set; }

        [JsonProperty("windows.authentication")]
        public string windowsAuthentication { get; set;}
        public string dbname {  get; set; }
        public string uuid { get; internal set; }
        public int? networkId { get; internal set; }
        public bool sharedFolderDetails { get; set; }
        public bool fetchUsbPortDetails { get; set; }

        
    }
}
