/*
 * Settings for a discovery run aimed at one address, "object.ip", bound from JSON through dotted
 * JsonProperty keys. Unlike the cloud contexts, it has no proxy or region fields, holds timeout as
 * a string, and adds ciTypeList and processNames.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class DiscoveryContextRefactored : IDiscoveryContext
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

        public string uuid { get; internal set; }
        public int? networkId { get; internal set; }
        public int pollerId { get; internal set; }

        public bool? scanLinuxSoftwareData { get; set; }

        public bool? enableVMDiscoveryOnHyperV { get; set; }

        /// <summary>
        /// A string here, so a numeric JSON timeout is read as its text and callers must parse it.
        /// </summary>
        public string timeout { get; set; }

        /// <summary>
        /// Lists of object, so each element keeps whatever JSON type it arrived as.
        /// </summary>
        public List<object> ciTypeList { get; set; }
        public List<object> processNames { get; set; }
        [JsonProperty("scalar.metrics")]
        public Dictionary<string, string> ScalarMetrics { get; set; } = new();
        [JsonProperty("tabular.metrics")]
        public Dictionary<string, Dictionary<string, string>> TabularMetrics { get; set; } = new();
    }
}
