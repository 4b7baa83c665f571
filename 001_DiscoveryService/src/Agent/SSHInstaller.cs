/*
 * Installs and removes an agent on a Unix-like host over SSH. InstallAgent picks a target
 * directory from the user name and platform, uploads the local package there by SFTP, then opens
 * an SSH session that runs it under sudo with the server URL and auth token and then deletes the
 * uploaded file. Values put into shell commands go through ShellQuote or EscapeEchoArgument.
 * UnInstallAgent runs the caller's command unchanged, and both methods report success only through
 * exit status 0.
 */
#region Using  
using DiscoveryService.DTO;
using static DiscoveryService.Shared;
using Renci.SshNet;
using System.Diagnostics;
#endregion

namespace DiscoveryService.Agent
{
    public class SSHInstaller : IAgentInstaller
    {
        public bool InstallAgent(AgentData agentData)
        {
            bool result = false;

            var sftpClient = new SftpClient(agentData.MachineName, agentData.UserName, agentData.Password);

            string targetInstallationUnixPath = GetInstallationPath(agentData);
            // The remote file keeps the package's file name, e.g. user bob on Linux with agent.run
            // gives /home/bob/agent.run.
            string remoteFilePath = targetInstallationUnixPath + "/" + Path.GetFileName(agentData.MsiFilePath);

            sftpClient.Connect();
            if (sftpClient.IsConnected)
            {
                var fileStream = File.OpenRead(agentData.MsiFilePath);
                sftpClient.UploadFile(fileStream, remoteFilePath, (x) =>
                {
                    Console.WriteLine($"result : {x}");
                });
                sftpClient.ChangePermissions(remoteFilePath, 755);
                fileStream.Close();
                sftpClient.Disconnect();

                //Execute Command
                var optionalUrlParams = agentData.URL.Replace("/api", "");
                var authToken = agentData.secureAuthToken;
                // sudo -S reads the echoed password and newline from standard input. An empty URL
                // or token quotes to nothing, so that argument is dropped rather than passed
                // empty.
                string shCommand = $"echo -e '{EscapeEchoArgument(agentData.Password)}\n' | sudo -S {ShellQuote(targetInstallationUnixPath + "/./" + Path.GetFileName(agentData.MsiFilePath))} {ShellQuote(optionalUrlParams)} {ShellQuote(authToken)}";

                using (var sshClient = new SshClient(agentData.MachineName, agentData.UserName, agentData.Password))
                {
                    sshClient.Connect();
                    var output = sshClient.RunCommand(shCommand);
                    // Only this exit status decides the result; the cleanup below runs either way.
                    result = output.ExitStatus == 0;

                    Logger.Debug("Linux Agent Setup path : " + remoteFilePath);
                    string command = "echo -e '" + EscapeEchoArgument(agentData.Password) + "\n' | sudo -S rm -rf " + ShellQuote(remoteFilePath);
                    output = sshClient.RunCommand(command);
                    Logger.Debug("File Remove Command Output : " + output?.Result);

                    sshClient.Disconnect();
                }
            }
            else
            {
                return false;
            }

            return result;
        }

        /// <summary>
        /// Wraps the value in single quotes and turns each inner quote into '\'', so it's becomes
        /// 'it'\''s'. Null or empty gives an empty string.
        /// </summary>
        private static string ShellQuote(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            return "'" + value.Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Doubles backslashes, which echo -e would otherwise read as escapes. Single quotes are
        /// split as in ShellQuote because the text sits inside '...'. Null becomes empty.
        /// </summary>
        private static string EscapeEchoArgument(string value)
        {
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "'\\''");
        }

       /// <summary>
       /// For mac, root gets /var/root and other users get /Users/&lt;name&gt;. Any other platform
       /// gives /root or /home/&lt;name&gt;. The "mac" match is case-sensitive.
       /// </summary>
       private string GetInstallationPath(AgentData agentData)
        {
            string installationPath = $"/home/{agentData.UserName}";
            try
            {
                switch(agentData.Platform)
                {
                    case "mac":
                        installationPath = agentData.UserName == "root" ? $"/var/{agentData.UserName}" : $"/Users/{agentData.UserName}";
                        break;
                    default:
                        installationPath = agentData.UserName == "root" ? $"/{agentData.UserName}" : $"/home/{agentData.UserName}";
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error while building path.", e);
            }
            return installationPath;
        }

        public bool UnInstallAgent(AgentData agentData, out string msg)
        {
            msg = string.Empty;
            var result = false;
            using (var sshClient = new SshClient(agentData.MachineName, agentData.UserName, agentData.Password))
            {
                sshClient.Connect();
                var output = sshClient.RunCommand(agentData.Query);
                sshClient.Disconnect();
                result = output.ExitStatus == 0;
            }
            return result;
        }

        internal void InstallAgentUsingSSH(AgentData agentData)
        {
        }
    }
}
