/*
 * Contract for installing and uninstalling an agent on a remote machine.
 */
#region Using
using DiscoveryService.DTO;
#endregion

namespace DiscoveryService.Agent
{
    interface IAgentInstaller
    {
        internal bool InstallAgent(AgentData agent);

        internal bool UnInstallAgent(AgentData agent, out string msg);
    }
}
