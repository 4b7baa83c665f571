/*
 * One device found by discovery: its addresses, names, identifiers and chassis type, plus the
 * per-class inventory in componentsData.
 */
namespace DiscoveryService.DTO
{
  public class DiscoveredData
  {
    public string type { get; set; }

    public string ipAddress { get; set; }
    public string subnetMask { get; set; }

    public string hostName { get; set; }

    public string domainName { get; set; }

    public string macAddress { get; set; }

    public string uuid { get; set; }

    public string serialNumber { get; set; }

    public string chasisType { get; set; }

    public ComponentsData componentsData { get; set; }
  }
}
