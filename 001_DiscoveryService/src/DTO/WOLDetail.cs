using DiscoveryService.Operations;
using Newtonsoft.Json;

namespace DiscoveryService.DTO
{
    public class WOLDetail
    {
        //This is given by BE.
        public int ID { get; set; }
        /// <summary>
        /// The JSON key "id" binds here by exact match, so ID only receives a key spelled "ID".
        /// </summary>
        [JsonProperty(PropertyName ="id")]
        public int historyID { get; set; }               
        public string ipAddress { get; set; }
        public string macAddress { get; set; }
        public string broadcastAddress { get; set; }
        public string subnetMask { get; set; }
        public int wolport { get; set; }
        /// <summary>
        /// It is just a status field and it must be updated in POLLER itself.
        /// </summary>
        public WOLCommandStatus status { get; set; }
    }
}
