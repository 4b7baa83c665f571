/*
 * WMI query descriptor; @class and @namespace bind to the JSON names class and namespace.
 */
namespace DiscoveryService.DTO
{
  public class Wmi
  {
    public string @class { get; set; }

    public string query { get; set; }

    public string props { get; set; }

    public string @namespace { get; set; }
  }
}
