/*
 * Holds the settings for one discovery run, bound from JSON by Newtonsoft.Json. Dotted keys such
 * as "discovery.type" or "proxy.host" map to properties through JsonProperty, and the other
 * properties bind by their own names. Besides credentials, proxy settings and a cloud region, it
 * carries accessToken, id and name, which the cloud context classes here do not have.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class ChromeDiscoveryContext : IDiscoveryContext
    {
        [JsonProperty("discovery.type")]
        public string DiscoveryType { get; set; }
        public string username { get; set; }

        /// <summary>
        /// Typed as object, so the JSON value keeps its own type: an integer arrives as a long and
        /// text as a string. Readers must check the runtime type.
        /// </summary>
        public object port { get; set; }

        public string password { get; set; }

        [JsonProperty("domain.name")]
        public string domainName { get; set; }

        [JsonProperty("windows.authentication")]
        public string windowsAuthentication { get; set; }

        public string dbname { get; set; }

        /// <summary>
        /// With an internal setter, Newtonsoft.Json skips this by default when reading JSON, so
        /// uuid, networkId and pollerId are set by code in this assembly.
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
        [JsonProperty("proxy.isEnabled")]
        public bool proxyIsEnabled { get; set; }
        public string cloudServiceType { get; set; }
        public RegionMap regionMap { get; set; }
        public string accessToken { get; set; }
        public int id { get; set; }
        public string name { get; set; }
        [JsonProperty("scalar.metrics")]
        public Dictionary<string, string> ScalarMetrics { get; set; } = new();
        [JsonProperty("tabular.metrics")]
        public Dictionary<string, Dictionary<string, string>> TabularMetrics { get; set; } = new();
    }
}
