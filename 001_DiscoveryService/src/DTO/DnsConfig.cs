// model class DnsConfig for json object returned from the wormholeservice api

namespace DiscoveryService.DTO
{
    public class DnsConfig
    {
        public int id { get; set; }

        public int updatedById { get; set; }

        /// <summary>
        /// updatedTime is int here, while other models use long.
        /// </summary>
        public int updatedTime { get; set; }

        public string primaryDns { get; set; }

        public string secondaryDns { get; set; }
    }
}
