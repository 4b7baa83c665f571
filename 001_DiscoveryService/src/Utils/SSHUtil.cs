using Renci.SshNet;
using System;

namespace DiscoveryService.Utils
{
    /// <summary>
    /// Runs commands on Linux and mac hosts over SSH, logged in with a user name and password.
    /// </summary>
    internal static class SSHUtil
    {
        /// <summary>
        /// Returns what the command printed, or its error output when it printed nothing.
        /// </summary>
        internal static string ExecuteCommandInLinuxMachine(string host, string userName, string password, string query)
        {
            using (var sshClient = new SshClient(host, userName, password))
            {
                sshClient.Connect();
                return Run(sshClient, query);
            }
        }

        /// <summary>
        /// The host's platform ("mac" or "unix"), architecture (bit_32 or bit_64, as the Windows
        /// hosts report it) and OS name.
        /// </summary>
        internal static Tuple<string, string, string> ExecuteCommandInLinuxMachine(string host, string userName, string password)
        {
            using (var sshClient = new SshClient(host, userName, password))
            {
                sshClient.Connect();
                string platform = Run(sshClient, "uname -s").Trim() == "Darwin" ? "mac" : "unix";
                string architecture = Run(sshClient, "uname -m").Contains("64") ? "bit_64" : "bit_32";
                string osName = Run(sshClient, platform == "mac" ? "sw_vers -productName" : ". /etc/os-release && echo $NAME").Trim();
                return Tuple.Create(platform, architecture, osName);
            }
        }

        private static string Run(SshClient sshClient, string query)
        {
            var command = sshClient.RunCommand(query);
            return string.IsNullOrEmpty(command.Result) ? command.Error : command.Result;
        }
    }
}
