/*
 * Proxy host, port, credentials and on/off flag, bound by Newtonsoft.Json to dotted JSON keys such
 * as proxy.port.
 */
namespace DiscoveryService.DTO
{
    public interface IProxyConfig
    {
        /// <summary>
        /// The blank line does not detach this attribute from proxyPort.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("proxy.port")]

        public int proxyPort { get; set; }

        [Newtonsoft.Json.JsonProperty("proxy.username")]
        public string proxyUsername { get; set; }

        [Newtonsoft.Json.JsonProperty("proxy.pwd")]
        public string proxyPassword { get; set; }

        [Newtonsoft.Json.JsonProperty("proxy.host")]
        public string proxyHost { get; set; }

        [Newtonsoft.Json.JsonProperty("proxy.isEnabled")]
        public bool proxyIsEnabled { get; set; }
    }
}
