/*
 * PluginConfig and ServiceDiscovery share the discovery.contexts and discovery.credential.profiles
 * JSON lists; ServiceDiscovery adds an asset id, an untyped pattern map and a flag.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class PluginConfig
    {
        /// <summary>
        /// Contexts are typed as the interface IDiscoveryContext, so deserialising needs a
        /// converter or type handling that can pick concrete types.
        /// </summary>
        [JsonProperty(PropertyName = "discovery.contexts")]
        public List<IDiscoveryContext> DiscoveryContexts { get; set; }

        [JsonProperty(PropertyName = "discovery.credential.profiles")]
        public List<DiscoveryCredentialProfile> DiscoveryCredentialProfiles { get; set; }
    }
    public class ServiceDiscovery
    {
        [JsonProperty(PropertyName = "discovery.contexts")]
        public List<IDiscoveryContext> DiscoveryContexts { get; set; }


        [JsonProperty(PropertyName = "discovery.credential.profiles")]
        public List<DiscoveryCredentialProfile> DiscoveryCredentialProfiles { get; set; }
        public int assetId { get; set; }
        public object patternIdsByServiceDiscoveryTaskIds { get; set; }
        public bool isServiceDiscovery { get; set; }
    }
}
