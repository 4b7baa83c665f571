/*
 * Holds the inputs and progress of one remote agent install: the target machine and its login,
 * installer location settings, a query, a secure-connection flag and token, and an int
 * InstallStatus that starts at 1. Most setters are internal, so only this assembly fills them in.
 */
namespace DiscoveryService.DTO
{
    public class AgentData
    {
        public string Platform { get; internal set; }
        internal string MachineName { get; set; }
        internal string UserName { get; set; }
        internal string Password { get; set; }
        internal bool IsNetworkShare { get; set; }
        internal string URL { get; set; }
        internal string MsiFilePath { get; set; }
        internal string ResExeName { get; set; }
        internal string Query { get; set; }
        internal bool isSecure { get; set; }
        internal string secureAuthToken { get; set; }
        internal int InstallStatus { get; set; } = 1;

    }

    /// <summary>
    /// AgentData.InstallStatus after the remote install was started; 1, its default, is not yet
    /// started.
    /// </summary>
    internal enum InstallationStatus
    {
        InProcess = 2,
        Failed = 3,
    }

}
