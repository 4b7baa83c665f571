/*
 * Settings for a cloud discovery run, bound from JSON with dotted keys mapped through
 * JsonProperty. It has the same members as ChromeDiscoveryContext minus accessToken, id and name.
 * It keeps the proxy fields although it declares only IDiscoveryContext.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class CloudDiscoveryContext : IDiscoveryContext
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

        /// <summary>
        /// The internal setter keeps Newtonsoft.Json from filling this by default, so uuid,
        /// networkId and pollerId come from code in this assembly.
        /// </summary>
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
        /// <summary>
        /// A plain bool, so a missing "proxy.isEnabled" key reads as false. Likewise a missing
        /// "proxy.port" leaves proxyPort at 0.
        /// </summary>
        [JsonProperty("proxy.isEnabled")]
        public bool proxyIsEnabled { get; set; }
        public string cloudServiceType { get; set; }
        public RegionMap regionMap { get; set; }
        [JsonProperty("scalar.metrics")]
        public Dictionary<string, string> ScalarMetrics { get; set; } = new();
        [JsonProperty("tabular.metrics")]
        public Dictionary<string, Dictionary<string, string>> TabularMetrics { get; set; } = new();
    }
}
