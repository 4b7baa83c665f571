// model class Network for json object returned from the wormholeservice api

using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    /// <summary>
    /// Flat settable property bag; none of its list properties has an initialiser, so each stays
    /// null until assigned.
    /// </summary>
    public class Network
    {
        public string type { get; set; }
        public int id { get; set; }
        public int updatedById { get; set; }
        public long updatedTime { get; set; }
        public int createdById { get; set; }
        public long createdTime { get; set; }
        public bool removed { get; set; }
        public bool inActive { get; set; }
        public bool updatebleOob { get; set; }
        public bool deleteableOob { get; set; }
        public int departmentId { get; set; }
        public int locationId { get; set; }
        public int usedById { get; set; }
        public bool createdepartment { get; set; }
        public bool createlocation { get; set; }
        public bool createusedby { get; set; }
        /// <summary>
        /// excludeIpListInScan is List&lt;string&gt;, while ipList and the existing sets are
        /// List&lt;object&gt;, so consumers must cast the elements of those.
        /// </summary>
        public List<string> excludeIpListInScan { get; set; }
        public string networkType { get; set; }
        public bool discoveryDisabled { get; set; }
        public long discoveryNextFireTime { get; set; }
        public long discoveryLastFiredTime { get; set; }
        public List<object> discoveryEmails { get; set; }
        public long discoveryLastUpdateTime { get; set; }
        public bool pollingDisabled { get; set; }
        public long pollingNextFireTime { get; set; }
        public long pollingLastFiredTime { get; set; }
        public List<object> pollingEmails { get; set; }
        public long pollingLastUpdateTime { get; set; }
        public int pollerId { get; set; }
        /// <summary>
        /// addAssetToCmdb is spelled differently from the addAssetInCmdb on Command and the scan
        /// types, so the two bind to different JSON keys.
        /// </summary>
        public bool addAssetToCmdb { get; set; }
        public string ipRangeType { get; set; }
        public string hostResolutionType { get; set; }
        public string ipRangeStart { get; set; }
        public string ipRangeEnd { get; set; }
        public List<object> ipList { get; set; }
        public List<object> existingIpSet { get; set; }
        public List<object> existingHostSet { get; set; }
        public List<object> existingResourceIdSet { get; set; }
        public List<int> credentialIds { get; set; }
        public string name { get; set; }
        public string domainControllerName { get; set; }
        public string username { get; set; }
        /// <summary>
        /// password holds the stored form; DiscoveryContext passes it through
        /// CryptoUtil.DecryptStringAES when it is non-empty.
        /// </summary>
        public string password { get; set; }
        public string hostName { get; set; }
        /// <summary>
        /// port is a string here; DiscoveryContext copies it unchanged into its object-typed port.
        /// </summary>
        public string port { get; set; }
        public string dbName { get; set; }
        public string authenticationType { get; set; }
        public string domainName { get; set; }
        public string ou { get; set; }
        /// <summary>
        /// timeout is an int with no default, so it reads 0 when unset.
        /// </summary>
        public int timeout { get; set; }
        public string cloudType { get; set; }
        public string authPreference { get; set; }
    }
}
