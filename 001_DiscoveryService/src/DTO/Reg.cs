/*
 * Registry query descriptor; @class lets the keyword serve as the JSON name "class".
 */
namespace DiscoveryService.DTO
{
  public class Reg
  {
    public string @class { get; set; }

    public string path { get; set; }

    public string props { get; set; }

    public string key { get; set; }
  }
}
