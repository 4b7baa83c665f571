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

            string portInfo = "http";
            if (remote.URL.ToLower().StartsWith("https"))
            {
                portInfo = "https";
            }

            //RemCom
            string param1 = "";
            string Authparams = " AUTH=\"" + remote.secureAuthToken + "\"";
            if (string.IsNullOrEmpty(port))
            {
                param1 = $"\\\\{remote.MachineName} /user:\"{remote.UserName}\" /pwd:\"{remote.Password}\" /c \"{remote.MsiFilePath}\" \"cmd.exe /c msiexec.exe /i \"C:\\users\\public\\{Path.GetFileName(remote.MsiFilePath)}\" URL={remote.URL} {Authparams} PROTOCOLS={portInfo}\"";
            }
            else
            {
                param1 = $"\\\\{remote.MachineName} /user:\"{remote.UserName}\" /pwd:\"{remote.Password}\" /c \"{remote.MsiFilePath}\" \"cmd.exe /c msiexec.exe /i \"C:\\users\\public\\{Path.GetFileName(remote.MsiFilePath)}\" URL={remote.URL} {Authparams} PROTOCOLS={portInfo} PORT=\"{port}\"\"";
            }
            errorCode = ProcessUtil.StartProcessRemCom(@"RemCom.exe", param1, remote);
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
            string param1 = "";

            param1 = $"\\\\{remote.MachineName} /user:\"{remote.UserName}\" /pwd:\"{remote.Password}\" \"{remote.Query}\"";

            int timeOutFoeProcessToExit = 600000;
            Logger.Debug($"Uninstallation Process will wait for : {timeOutFoeProcessToExit} Milli seconds.");


            errorCode = ProcessUtil.StartProcessRemCom(@"RemCom.exe", param1, remote, timeout: timeOutFoeProcessToExit);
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

            if (errorCode == -1)
            {
                msg = "Error while Uninstalling Agent.";
            }
            return result;
        }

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

                string portInfo = "http";
                if (remote.URL.ToLower().StartsWith("https"))
                {
                    portInfo = "https";
                }
                Debug.WriteLine("portInfo=" + portInfo);

                string Authparams = " AUTH=\"" + remote.secureAuthToken + "\"";
                string param1 = $"\\\\{remote.MachineName} -u \"{remote.UserName}\" -p \"{remote.Password}\" -s -i msiexec.exe /i \"{remote.MsiFilePath}\"  URL={remote.URL}{Authparams} PROTOCOLS={portInfo} PORT=\"{port}\" /quiet /norestart";
                Debug.WriteLine(param1.Replace(remote.Password, "******"));
                errorCode = ProcessUtil.StartProcess(@"PsExec.exe", param1, remote);
            }
            else
            {
                Debug.WriteLine("Inside External Exe");
                string param2 = $"\\\\{remote.MachineName} -u \"{remote.UserName}\" -p \"{remote.Password}\" -s -i -c -f \"{remote.ResExeName}\" {remote.URL} {remote.secureAuthToken}";
                errorCode = ProcessUtil.StartProcess(@"PsExec.exe", param2, remote);
            }
            Debug.WriteLine("Error Code = " + errorCode);
            switch (errorCode)
            {
                case 0:
                case 2:
                case 32:
                    remote.InstallStatus = (short)InstallationStatus.InProcess;
                    result = true;
                    Debug.WriteLine("Install Status In Process");
                    break;

                default:
                    remote.InstallStatus = (short)InstallationStatus.Failed;
                    Debug.WriteLine("Install Status Failed");
                    break;
            }
            return result;
        }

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

            string portInfo = "http";
            if (remote.URL.ToLower().StartsWith("https"))
            {
                portInfo = "https";
            }
            Debug.WriteLine("portInfo=" + portInfo);

            string Authparams = " AUTH=\"" + remote.secureAuthToken + "\"";
            string param1 = $"\\\\{remote.MachineName} /user:\"{remote.UserName}\" /pwd:\"{remote.Password}\" /c \"{remote.MsiFilePath}\" msiexec.exe /i \"C:\\users\\public\\{Path.GetFileName(remote.MsiFilePath)}\" URL={remote.URL}{Authparams} PROTOCOLS={portInfo} PORT=\"{port}\" /quiet /norestart";
            Debug.WriteLine(param1.Replace(remote.Password, "******"));
            errorCode = ProcessUtil.StartProcessRemCom(@"RemCom.exe", param1, remote);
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

        internal void InstallAgentUsingSSH(AgentData agentData)
        {
            var SFTPClient = new SftpClient(agentData.MachineName, agentData.UserName, agentData.Password);

            string remoteFilePath = "/home/" + agentData.UserName + "/" + Path.GetFileName(agentData.MsiFilePath);
            SFTPClient.Connect();
            if (SFTPClient.IsConnected)
            {
                var fileStream = File.OpenRead(agentData.MsiFilePath);
                SFTPClient.UploadFile(fileStream, remoteFilePath, (x) =>
                {
                    Console.WriteLine($"result : {x}");
                });
                SFTPClient.ChangePermissions(remoteFilePath, 755);
                fileStream.Close();
                SFTPClient.Disconnect();
            }
        }
    }
}
