namespace DiscoveryService
{
    /// <summary>
    /// One discoveryinfo row. issent mirrors the issent column stored as INTEGER 0 or 1.
    /// </summary>
    class DiscoveryInfo
    {
        public int id { get; set; }
        public string jsondata { get; set; }
        public bool issent { get; set; }
        public int discoverytype { get; set; }
        public string comment { get; set; }
        public int commandid { get; set; }
        public int? networkid { get; set; }
        public int addassetincmdb { get; set; }
        public string uuid { get; set; }
        public string scanpurpose { get; set; }

    }
}
