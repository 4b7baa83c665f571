/*
 * Refresh data for an agent: host and network identity, OS and hardware details, logged-on user,
 * reboot state and a list of command ids.
 */
#region

using System.Collections.Generic;

#endregion

namespace DiscoveryService.AgentDTOs
{
    public class RefreshRequestPayload
    {
        public string ipAddress { get; set; }
        public string hostName { get; set; }
        public string domainName { get; set; }
        public string agentVersion { get; set; }
        public string servicePack { get; set; }
        public string osPlatform { get; set; }
        public bool startUp { get; set; }
        /// <summary>
        /// This is a public field, unlike the other members, which are properties, so code that
        /// reads only properties skips it.
        /// </summary>
        public bool fullObjectRequired;
        public string uuid { get; set; }
        public string architecture { get; set; }
        public string loggedOnUser { get; set; }
        public int agentId { get; set; }
        public string macAddress { get; set; }
        public string osName { get; set; }
        public string osVersion { get; set; }
        public string language { get; set; }
        public bool rebootRequired { get; set; }
        public long lastRebootTime { get; set; }
        public List<int> commandIds { get; set; }
        public string serialNumber { get; set; }
        public string subnetMask { get; set; }
        public string biosSerialNumber { get; set; }
    }
}
