namespace PollerUI
{
    /// <summary>
    /// One discoverysummary row as the service writes it. Dates are formatted local-time text, and
    /// EndDate stays empty until the service's final update.
    /// </summary>
    class DiscoverySummary
    {
        public int ScanId { get; set; }
        public string ScanName { get; set; }
        public string ScanType { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public string Status { get; set; }
        public string Type { get; set; }
        public int TotalAssets { get; set; }
        public int DiscoveredAssets { get; set; }
        public int NotDiscoveredAssets { get; set; }
    }
}
