// model class Command for json object returned from the wormholeservice api

namespace DiscoveryService.DTO
{
    /// <summary>
    /// Flat settable property bag; lastStateChangeTime, startTime and endTime are int while
    /// updatedTime and createdTime are long, so a value above int.MaxValue fits only in the latter.
    /// </summary>
    public class Command
    {
        public int id { get; set; }
        public int updatedById { get; set; }
        public long updatedTime { get; set; }
        public int createdById { get; set; }
        public long createdTime { get; set; }
        public bool removed { get; set; }
        public bool inActive { get; set; }
        public bool updatebleOob { get; set; }
        public bool deleteableOob { get; set; }
        public int refId { get; set; }
        public int pollerId { get; set; }
        public string workType { get; set; }
        public string state { get; set; }
        public int lastStateChangeTime { get; set; }
        public int startTime { get; set; }
        public int endTime { get; set; }
        public int remoteOfficeId { get; set; }
        public int configId { get; set; }
        public int deploymentPolicyId { get; set; }
        public int configDownloadStatusId { get; set; }
        public int retryCount { get; set; }
        /// <summary>
        /// expired and active are independent flags; nothing here keeps them consistent with each
        /// other or with state.
        /// </summary>
        public bool expired { get; set; }
        public bool active { get; set; }
        public int languageId { get; set; }
        public bool addAssetInCmdb { get; set; }
    }
}
