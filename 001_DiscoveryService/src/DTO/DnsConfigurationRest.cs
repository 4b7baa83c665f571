/*
 * Holds the same five properties as DnsConfig in a separate type; updatedTime is an int.
 */
namespace DiscoveryService.DTO
{
    public class DnsConfigurationRest
    {
        public int id { get; set; }

        public int updatedById { get; set; }

        public int updatedTime { get; set; }

        public string primaryDns { get; set; }

        public string secondaryDns { get; set; }
    }
}
