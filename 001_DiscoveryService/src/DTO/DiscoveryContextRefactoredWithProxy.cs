/*
 * Settings for a discovery run aimed at one address, with proxy settings and a declared
 * IProxyConfig. It matches DiscoveryContextRefactored in target, credentials and string timeout.
 * It lacks ciTypeList and processNames and adds the proxy.* keys.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace DiscoveryService.DTO
{

    public class DiscoveryContextRefactoredWithProxy : IDiscoveryContext, IProxyConfig
    {
        [JsonProperty("discovery.type")]
        public string DiscoveryType { get; set; }
        [JsonProperty("object.ip")]
        public string ObjectIp { get; set; }

        public string username { get; set; }

        public object port { get; set; }

        public string password { get; set; }

        [JsonProperty("domain.name")]
        public string domainName { get; set; }

        [JsonProperty("windows.authentication")]
        public string windowsAuthentication { get; set; }

        public string dbname { get; set; }

        /// <summary>
        /// With an internal setter, Newtonsoft.Json skips this by default, so uuid, networkId and
        /// pollerId are set by code in this assembly.
        /// </summary>
        public string uuid { get; internal set; }
        public int? networkId { get; internal set; }
        public int pollerId { get; internal set; }

        public bool? scanLinuxSoftwareData { get; set; }

        public bool? enableVMDiscoveryOnHyperV { get; set; }

        public string timeout { get; set; }
        /// <summary>
        /// An int, whereas timeout above is a string. A missing "proxy.port" key leaves 0.
        /// </summary>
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
        [JsonProperty("scalar.metrics")]
        public Dictionary<string, string> ScalarMetrics { get; set; } = new();
        [JsonProperty("tabular.metrics")]
        public Dictionary<string, Dictionary<string, string>> TabularMetrics { get; set; } = new();

    }
}
