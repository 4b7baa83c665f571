/*
 * Settings for a cloud discovery run that also declares IProxyConfig, with the same members as
 * CloudDiscoveryContext; the proxy.* keys fill the proxy fields. RegionMap, used by the cloud and
 * Chrome contexts, pairs a region name with a credential id.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace DiscoveryService.DTO
{

    public class CloudDiscoveryContextWithProxy : IDiscoveryContext, IProxyConfig
    {
        [JsonProperty("discovery.type")]
        public string DiscoveryType { get; set; }
        public string username { get; set; }

        public object port { get; set; }

        public string password { get; set; }

        [JsonProperty("domain.name")]
        public string domainName { get; set; }

        [JsonProperty("windows.authentication")]
        public string windowsAuthentication { get; set; }

        public string dbname { get; set; }

        public string uuid { get; internal set; }
        public int? networkId { get; internal set; }
        public int pollerId { get; internal set; }

        public bool? scanLinuxSoftwareData { get; set; }

        public bool? enableVMDiscoveryOnHyperV { get; set; }

        public int timeout { get; set; }
        [JsonProperty("proxy.port")]
        public int proxyPort { get; set; }
        [JsonProperty("proxy.username")]
        public string proxyUsername { get; set; }
        [JsonProperty("proxy.pwd")]
        public string proxyPassword { get; set; }
        [JsonProperty("proxy.host")]
        public string proxyHost { get; set; }
        [JsonProperty("proxy.isEnabled")]
        public bool proxyIsEnabled { get; set; }
        public string cloudServiceType { get; set; }
        /// <summary>
        /// Null when the payload has no regionMap key. The nested object binds by the names
        /// regionName and credId.
        /// </summary>
        public RegionMap regionMap { get; set; }
        [JsonProperty("scalar.metrics")]
        public Dictionary<string, string> ScalarMetrics { get; set; } = new();
        /// <summary>
        /// Each outer key maps to its own string-to-string table. An absent key leaves the outer
        /// dictionary empty, not null.
        /// </summary>
        [JsonProperty("tabular.metrics")]
        public Dictionary<string, Dictionary<string, string>> TabularMetrics { get; set; } = new();
    }

    public class RegionMap
    {
        public string regionName { get; set; }
        /// <summary>
        /// An int, so a missing credId reads as 0.
        /// </summary>
        public int credId { get; set; }
    }
}
