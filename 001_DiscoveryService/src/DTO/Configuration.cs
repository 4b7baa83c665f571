/*
 * Holds the poller's runtime settings as plain properties: its ID and version, the server URL, the
 * refresh, discovery and meter cycle lengths, host OS, architecture, UUID and IP, the agent home
 * and token. Connected, AllowInsecure and MeterMonitor are stored as ints. PollerVersion and
 * AgentToken can only be set inside this assembly.
 */
namespace DiscoveryService.DTO
{
    public class Configuration
    {
        public int PollerID { get; set; }
        public string ServerURL { get; set; }
        public string AgentVersion { get; set; }
        public int RefreshCycle { get; set; }
        public int DiscoveryCycle { get; set; }
        public string OSPlatform { get; set; }
        public string OSFlavour { get; set; }
        public string UUID { get; set; }
        public string Arch { get; set; }
        public string IPAddress { get; set; }
        public string AgentHome { get; set; }
        public bool StartupCall { get; set; }
        public int MeterMonitor { get; set; }
        public int MeterCycle { get; set; }
        public string PollerVersion { get; internal set; }
        public string AgentToken { get; internal set; }
        public string SecureAuth { get; set; }
        public int Connected { get; set; }
        public int AllowInsecure { get; set; }
    }
}
