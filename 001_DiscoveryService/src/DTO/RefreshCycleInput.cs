/*
 * Describes the host a poller runs on for a refresh cycle: operating system, network identity,
 * hardware identifiers, and poller, nmap and npcap versions. It also carries commandIds and the
 * startup and full-object flags. commandIds is a list of object, so its elements keep their JSON
 * types. The bool and int fields read as false or 0 when absent.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
  public class RefreshCycleInput
  {
    public string servicePack { get; set; }

    public string subnetMask { get; set; }

    public List<object> commandIds { get; set; }

    public string pollerVersion { get; set; }

    public string osVersion { get; set; }

    public string osName { get; set; }

    public string hostName { get; set; }

    public string loggedOnUser { get; set; }

    public string domainName { get; set; }

    public string macAddress { get; set; }

    public string architecture { get; set; }

    public string ipAddress { get; set; }

    public string uuid { get; set; }

    public string deviceId { get; set; }

    public bool startUp { get; set; }

    public string serialNumber { get; set; }

    public string osPlatform { get; set; }

    public bool fullObjectRequired { get; set; }

    public int pollerId { get; set; }

    public string biosSerialNumber { get; set; }

    public string nmapVersion { get; set; }

    public bool nmapEnabled { get; set; }

    public string npcapVersion { get; set; }
  }
}
