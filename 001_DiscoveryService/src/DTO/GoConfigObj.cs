/*
 * Configuration object that holds host identity strings, a log level and a list of
 * DiscoveryContext entries, mapped to the JSON names log.level and discovery.contexts.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class GoConfigObj
    {
        public string type { get; set; }


        public string ipAddress { get; set; }


        public string subnetMask { get; set; }


        public string hostName { get; set; }


        public string domainName { get; set; }


        public string macAddress { get; set; }


        public string uuid { get; set; }


        public string serialNumber { get; set; }


        public string chasisType { get; set; }


        [Newtonsoft.Json.JsonProperty(PropertyName = "log.level")]
        public int LogLevel { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "discovery.contexts")]
        public List<DiscoveryContext> DiscoveryContexts { get; set; }

        public int? networkId { get; internal set; }

        public GoConfigObj() { }

        /// <summary>
        /// Copies only uuid and networkId from the request's CommandTarget and starts an empty
        /// context list for callers to fill; the parameterless constructor leaves DiscoveryContexts
        /// null.
        /// </summary>
        public GoConfigObj(DiscoveryRequest discoveryRequest)
        {
            uuid = discoveryRequest.CommandTarget.uuid;
            networkId = discoveryRequest.CommandTarget.networkId;
            DiscoveryContexts = new List<DiscoveryContext>();
        }
    }
}
