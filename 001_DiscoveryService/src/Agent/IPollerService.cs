namespace DiscoveryService.Agent
{
    /// <summary>
    /// A piece of poller work built from one command target; AgentInstallationService is the one
    /// there is.
    /// </summary>
    interface IPollerService
    {
    }
}
