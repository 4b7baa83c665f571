using DiscoveryService.AgentDTOs;
using DiscoveryService.Discovery;
using System.Text.Json.Serialization;

namespace DiscoveryService.DTO
{
    public class DiscoveredDataToSend
    {
        public const int SUCCESS = 1;
        public const int ERROR = 2;

        [JsonPropertyName("ipAddress")]
        public string IPAddress { set; get; }

        [JsonPropertyName("hostName")]
        public string HostName { set; get; }

        [JsonPropertyName("subnetMask")]
        public string SubnetMask { set; get; }

        [JsonPropertyName("dns")]
        public string DNSName { set; get; }

        [JsonPropertyName("domain")]
        public string DomainName { set; get; }

        [JsonPropertyName("operatingSystem")]
        public string OperatingSystem { set; get; }

        [JsonPropertyName("servicepack")]
        public string ServicePackVersion { set; get; }
        public IProxyConfig proxyConfig { get; set; }

        public int networkId { get; set; }

        public int pollerId { get; set; }

        public string uuid { get; set; }

        public int? siteId { get; set; } = null;

        //fields provided by C# scripts

        public int flag { get; set; } = 0;

        public string error { get; set; }

        public Dictionary<string, string> customField { get; set; }

        public string ipScanError { get; set; }

        public List<IpObject> ipScanResult { get; set; }

        public Dictionary<string, Dictionary<string, string>> tabularResult { get; set; }

        public List<List<string>> resultTable { get; set; }

        public List<string> resultHeadings { get; set; }

        public string heading { get; set; }

        public string action { get; set; }

        public DiscoveredDataToSend()
        {
            this.tabularResult = new Dictionary<string, Dictionary<string, string>>();
            this.customField = new Dictionary<string, string>() { };
        }
    }
}
