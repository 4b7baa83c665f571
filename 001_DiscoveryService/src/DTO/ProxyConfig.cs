/*
 * Proxy settings mapped to the JSON names proxy.port, proxy.username, proxy.pwd, proxy.host and
 * proxy.isEnabled; port is an int and isEnabled defaults to false.
 */
using Newtonsoft.Json;

namespace DiscoveryService.DTO
{
    public class ProxyConfig
    {
        [JsonProperty(PropertyName = "proxy.port")]
        public int port {get;set;}


        [JsonProperty(PropertyName = "proxy.username")]
        public string username {get;set;}


        [JsonProperty(PropertyName = "proxy.pwd")]
        public string password {get;set;}


        [JsonProperty(PropertyName = "proxy.host")]
        public string host {get;set;}


        [JsonProperty(PropertyName = "proxy.isEnabled")]
        public bool isEnabled {get;set;}
    }
}
