namespace PollerUI.DTO
{
    /// <summary>
    /// One WOLCommand row. historyID is the command id given by the server (column cmdid).
    /// </summary>
    public class WOLDetail
    {
        public int ID { get; set; }
        public int historyID { get; set; }
        public string ipAddress { get; set; }
        public string macAddress { get; set; }
        public string broadcastAddress { get; set; }
        public string subnetMask { get; set; }
        public int wolport { get; set; }
        public WOLCommandStatus status { get; set; }
    }
}
