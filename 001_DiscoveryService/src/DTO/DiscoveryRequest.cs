/*
 * Bundles what one discovery command needs: its id and work type, the RestService,
 * ResolveCommandTarget and Configuration objects, the IP addresses to scan, and a map from IP to
 * operating system.
 */
using DiscoveryService.Operations;
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
  public class DiscoveryRequest
  {
    public int CommandId { get; set; }
    public string CommandWorkType { get; set; }
    public RestService RestServices { get; set; }

    public ResolveCommandTarget CommandTarget { get; set; }
    public Configuration Config { get; set; }
    public List<string> LstIPsToScan { get; set; }
    public Dictionary<string, string> MapIpAndOS { get; set; }
  }
}
