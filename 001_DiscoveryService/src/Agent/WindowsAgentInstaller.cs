/*
 * Installs and removes the agent on Windows hosts by launching external remote-execution tools
 * through ProcessUtil with the target name, credentials and an msiexec command line. The install
 * variants first split the server URL into base URL, port and http/https protocol, writing the
 * shortened URL back into the caller's AgentData. They then pass URL, AUTH token, PROTOCOLS and
 * PORT as installer properties. Exit codes 0, 2 and 32 count as success and any other code as
 * failure. InstallAgentUsingSSH only uploads the package over SFTP.
 */
#region Using  
using DiscoveryService.DTO;
using DiscoveryService.Utils;
using static DiscoveryService.Shared;
using System.Diagnostics;
using Renci.SshNet;
#endregion

namespace DiscoveryService.Agent
{
    internal class WindowsAgentInstaller : IAgentInstaller
    {
        public bool InstallAgent(AgentData remote)
        {
            int errorCode = -1;
            bool result = false;
            string port = "";
            // This changes the caller's object: after this and the port split, a second call on
            // the same AgentData finds no port and leaves PORT out.
            remote.URL = remote.URL.Replace("/api", "");
            if (remote.URL.LastIndexOf(":") > 8) //if port is given in URL
            {
                port = remote.URL.Substring(remote.URL.LastIndexOf(":") + 1);
                remote.URL = remote.URL.Replace(":" + port, "");

                if (port.EndsWith("/api"))
                {
                    port = port.Replace("/api", "");
                }
            }

            string protocol = "http";
            // The check is case-insensitive. Anything not starting with https falls back to http.
            if (remote.URL.ToLower().StartsWith("https"))
            {
                protocol = "https";
            }

            //RemCom
            string remComArguments = "";
            string authParam = " AUTH=\"" + remote.secureAuthToken + "\"";
            // Without a port, the PORT property is left out entirely rather than sent empty.
            if (string.IsNullOrEmpty(port))
            {
                remComArguments = $"\\\\{remote.MachineName} /user:\"{remote.UserName}\" /pwd:\"{remote.Password}\" /c \"{remote.MsiFilePath}\" \"cmd.exe /c msiexec.exe /i \"C:\\users\\public\\{Path.GetFileName(remote.MsiFilePath)}\" URL={remote.URL} {authParam} PROTOCOLS={protocol}\"";
            }
            else
            {
                remComArguments = $"\\\\{remote.MachineName} /user:\"{remote.UserName}\" /pwd:\"{remote.Password}\" /c \"{remote.MsiFilePath}\" \"cmd.exe /c msiexec.exe /i \"C:\\users\\public\\{Path.GetFileName(remote.MsiFilePath)}\" URL={remote.URL} {authParam} PROTOCOLS={protocol} PORT=\"{port}\"\"";
            }
            errorCode = ProcessUtil.StartProcessRemCom(@"RemCom.exe", remComArguments, remote);
            // Codes 0, 2 and 32 all map to true; every other code leaves result false.
            switch (errorCode)
            {
                case 0:
                case 2:
                case 32:
                    result = true;
                    break;

                default:
                    break;
            }
            return result;
        }

        public bool UnInstallAgent(AgentData remote, out string msg)
        {
            msg = string.Empty;
            int errorCode = -1;
            bool result = false;
            string remComArguments = "";

            // Query is sent as one quoted command and run as is with the given credentials.
            remComArguments = $"\\\\{remote.MachineName} /user:\"{remote.UserName}\" /pwd:\"{remote.Password}\" \"{remote.Query}\"";

            // 600000 ms is ten minutes, passed to ProcessUtil as the wait limit.
            int timeoutForProcessToExit = 600000;
            Logger.Debug($"Uninstallation Process will wait for : {timeoutForProcessToExit} Milli seconds.");


            errorCode = ProcessUtil.StartProcessRemCom(@"RemCom.exe", remComArguments, remote, timeout: timeoutForProcessToExit);
            switch (errorCode)
            {
                case 0:
                case 2:
                case 32:
                    result = true;
                    break;

                default:
                    break;
            }

            // Only code -1 sets a message; other failing codes return false with msg empty.
            if (errorCode == -1)
            {
                msg = "Error while Uninstalling Agent.";
            }
            return result;
        }

        /// <summary>
        /// PsExec-based install. With a network share, msiexec runs the package straight from
        /// MsiFilePath quietly. Otherwise ResExeName is copied and run with URL and token as plain
        /// arguments. Unlike InstallAgent, it keeps any /api in the URL, always sends PORT and
        /// records InProcess or Failed in InstallStatus.
        /// </summary>
        public bool InstallAgenttemp(AgentData remote)
        {
            bool result = false;
            int errorCode = -1;
            if (remote.IsNetworkShare)
            {
                string port = "";
                if (remote.URL.LastIndexOf(":") > 8) //if port is given in URL
                {
                    port = remote.URL.Substring(remote.URL.LastIndexOf(":") + 1);
                    remote.URL = remote.URL.Replace(":" + port, "");
                }
                Debug.WriteLine("Port=" + port);

                string protocol = "http";
                if (remote.URL.ToLower().StartsWith("https"))
                {
                    protocol = "https";
                }
                Debug.WriteLine("portInfo=" + protocol);

                string authParam = " AUTH=\"" + remote.secureAuthToken + "\"";
                string psExecArguments = $"\\\\{remote.MachineName} -u \"{remote.UserName}\" -p \"{remote.Password}\" -s -i msiexec.exe /i \"{remote.MsiFilePath}\"  URL={remote.URL}{authParam} PROTOCOLS={protocol} PORT=\"{port}\" /quiet /norestart";
                // The password is masked before the argument line is logged.
                Debug.WriteLine(psExecArguments.Replace(remote.Password, "******"));
                errorCode = ProcessUtil.StartProcess(@"PsExec.exe", psExecArguments, remote);
            }
            else
            {
                Debug.WriteLine("Inside External Exe");
                string psExecArguments = $"\\\\{remote.MachineName} -u \"{remote.UserName}\" -p \"{remote.Password}\" -s -i -c -f \"{remote.ResExeName}\" {remote.URL} {remote.secureAuthToken}";
                errorCode = ProcessUtil.StartProcess(@"PsExec.exe", psExecArguments, remote);
            }
            Debug.WriteLine("Error Code = " + errorCode);
            switch (errorCode)
            {
                case 0:
                case 2:
                case 32:
                    // Success marks the install as in process, not finished.
                    remote.InstallStatus = (int)InstallationStatus.InProcess;
                    result = true;
                    Debug.WriteLine("Install Status In Process");
                    break;

                default:
                    remote.InstallStatus = (int)InstallationStatus.Failed;
                    Debug.WriteLine("Install Status Failed");
                    break;
            }
            return result;
        }

        /// <summary>
        /// Same StartProcessRemCom flow as InstallAgent, but msiexec runs directly instead of via
        /// cmd.exe /c with /quiet /norestart. PORT is always sent, empty when the URL has none, and
        /// /api is left in the URL.
        /// </summary>
        internal bool InstallAgentOnWorkgroupMachineUsingRemCom(AgentData remote)
        {
            int errorCode = -1;
            bool result = false;
            string port = "";
            if (remote.URL.LastIndexOf(":") > 8) //if port is given in URL
            {
                port = remote.URL.Substring(remote.URL.LastIndexOf(":") + 1);
                remote.URL = remote.URL.Replace(":" + port, "");
            }
            Debug.WriteLine("Port=" + port);

            string protocol = "http";
            if (remote.URL.ToLower().StartsWith("https"))
            {
                protocol = "https";
            }
            Debug.WriteLine("portInfo=" + protocol);

            string authParam = " AUTH=\"" + remote.secureAuthToken + "\"";
            // No space is written between URL and authParam; authParam's own leading space
            // separates them.
            string remComArguments = $"\\\\{remote.MachineName} /user:\"{remote.UserName}\" /pwd:\"{remote.Password}\" /c \"{remote.MsiFilePath}\" msiexec.exe /i \"C:\\users\\public\\{Path.GetFileName(remote.MsiFilePath)}\" URL={remote.URL}{authParam} PROTOCOLS={protocol} PORT=\"{port}\" /quiet /norestart";
            Debug.WriteLine(remComArguments.Replace(remote.Password, "******"));
            errorCode = ProcessUtil.StartProcessRemCom(@"RemCom.exe", remComArguments, remote);
            Debug.WriteLine("Error Code = " + errorCode);
            switch (errorCode)
            {
                case 0:
                case 2:
                case 32:
                    result = true;
                    break;

                default:
                    break;
            }
            return result;
        }

        /// <summary>
        /// Only uploads the package to /home/&lt;user&gt; and passes mode 755. It neither runs nor
        /// removes the file and ignores the platform-based paths SSHInstaller uses.
        /// </summary>
        internal void InstallAgentUsingSSH(AgentData agentData)
        {
            var sftpClient = new SftpClient(agentData.MachineName, agentData.UserName, agentData.Password);

            string remoteFilePath = "/home/" + agentData.UserName + "/" + Path.GetFileName(agentData.MsiFilePath);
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
            }
        }
    }
}
