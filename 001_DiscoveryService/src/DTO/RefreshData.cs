/*
 * Refresh-cycle data for an agent: poller id, platform, startup and mobile flags, per-command
 * state keyed by string, and a command list.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace DiscoveryService.DTO
{
  public class RefreshData
  {
  
    public int agentId { get; set; }

    public bool startUp { get; set; }

    public string osPlatform { get; set; }

    public int pollerId { get; set; }

    public Dictionary<string, string> commandIdsState { get; set; }

    public List<Command> commandList { get; set; }

    public bool mobileAgent { get; set; }
   
  }

  public class CommandIdsState { }
}
