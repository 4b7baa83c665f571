/*
 * A named set of WMI and registry query descriptors.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
  public class QueryData
  {
    public string name { get; set; }

    public List<Wmi> wmi { get; set; }
    public List<Reg> reg { get; set; }
  }
}
