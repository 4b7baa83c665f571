/*
 * Settings a discovery run reads: database name, discovery type, credentials, domain, port, metric
 * maps, and optional Linux software and Hyper-V VM flags.
 */
namespace DiscoveryService.DTO
{
    public interface IDiscoveryContext
    {
        public string dbname { get; set; }

        public string DiscoveryType { get; set; }

        public bool? enableVMDiscoveryOnHyperV { get; set; }
        /// <summary>
        /// networkId, pollerId and uuid have getters only, so they cannot be set through this
        /// interface.
        /// </summary>
        public int? networkId { get; }

        public string password { get; set; }
        public int pollerId { get; }

        public object port { get; set; }

        public Dictionary<string, string> ScalarMetrics { get; set; }

        public bool? scanLinuxSoftwareData { get; set; }

        public Dictionary<string, Dictionary<string, string>> TabularMetrics { get; set; }

        public string username { get; set; }

        public string uuid { get; }

        public string domainName { get; set; }

        public string windowsAuthentication { get; set; }
    }
}
