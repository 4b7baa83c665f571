/*
 * Settings for a discovery run aimed at one address, with proxy settings and a declared
 * IProxyConfig. Its members match DiscoveryContextRefactoredWithProxy except that timeout is an
 * int. A JSON timeout given as text must therefore hold a number, or reading fails.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class DiscoveryContextWithProxyConfig : IDiscoveryContext, IProxyConfig
    {
        [JsonProperty("discovery.type")]
        public string DiscoveryType { get; set; }
        [JsonProperty("object.ip")]
        public string ObjectIp { get; set; }

        public string username { get; set; }

        /// <summary>
        /// An object, so the JSON value keeps its own type: an integer arrives as a long and text
        /// as a string.
        /// </summary>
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
        /// <summary>
        /// Reads as false when missing from the payload.
        /// </summary>
        [JsonProperty("proxy.isEnabled")]
        public bool proxyIsEnabled { get; set; }
        [JsonProperty("scalar.metrics")]
        public Dictionary<string, string> ScalarMetrics { get; set; } = new();
        [JsonProperty("tabular.metrics")]
        public Dictionary<string, Dictionary<string, string>> TabularMetrics { get; set; } = new();
    }
}
