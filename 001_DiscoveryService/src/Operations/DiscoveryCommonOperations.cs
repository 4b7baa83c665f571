/*
 * Prepares and runs network discovery scans for a poller service and keeps its local state in
 * step. Static helpers record a scan summary row in the local database and keep its id in Shared.
 * They later update that row and notice stop requests, build domain-scan IP lists from directory
 * lookups, and persist the running command's state to a Base64 file. Instance methods turn a
 * resolved command target's hosts and decrypted credentials into a plugin config, hand it to the
 * external Go process and decode the results. Before scanning, ProcessCMDBPreRequisite writes
 * app.config for that engine and fetches the Go runtime and pattern executor when the local copies
 * are stale.
 */
using DiscoveryService.DTO;
using DiscoveryService.Extensions;
using DiscoveryService.Utils;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace DiscoveryService.Operations
{
    internal class DiscoveryCommonOperations
    {
        /// <summary>
        /// Target of the current command; the instance methods read its scan purpose, network,
        /// proxy settings and credential list from here.
        /// </summary>
        private readonly ResolveCommandTarget _commandTarget;
        private readonly Command _command;
        /// <summary>
        /// Used for every server download here: OS command data, version details, the Go runtime
        /// archive and the pattern executor.
        /// </summary>
        private readonly RestService _restService;
        public DiscoveryCommonOperations(ResolveCommandTarget commandTarget, RestService restService,Command command)
        {
            _commandTarget = commandTarget;
            _restService= restService;
            _command = command;
        }

        /// <summary>
        /// Chains to the main constructor with a null command.
        /// </summary>
        public DiscoveryCommonOperations(ResolveCommandTarget commandTarget, RestService restService) : this(commandTarget, restService, null)
        {
        }

        // The names below are the server's own values; callers send them with ToString().
        internal enum CommandState { Completed, Failed }
        internal enum WorkType { update_config, upload_log, upgrade_poller, poller_patch_data_sync }
        internal enum NetworkType { domain_network, sccm_network, cloud_network, chrome_os_network }
        internal enum CloudType { aws, azure }
        internal enum NetworkRange { specific_range, comma_separated_ips, entire_network }
        internal enum ScanPurpose { scan_now_asset, update_existing_asset, service_discovery }
        internal enum DiscoveryType { vmware, nutanix, snmp, snmp_v3 }

        /// <summary>
        /// Assigns discoverySummary before anything else, so callers get a non-null object even
        /// when building or inserting fails; failures are only logged. Shared.ScanName is set from
        /// whichever network source is present. Shared.ScanId is read right after the insert so the
        /// two stay paired.
        /// </summary>
        internal static void PrepareAndInsertSummary(ResolveCommandTarget commandTarget, out DiscoverySummary discoverySummary, int totalAsset = 0, string type = "Discovery")
        {
            discoverySummary = new DiscoverySummary();
            try
            {
                // With no network object the scan comes from an agent network, which is always
                // reported with scan type Network.
                if (commandTarget.network == null)
                {                    
                    discoverySummary.ScanName = commandTarget.agentNetworkRest.name;
                    discoverySummary.SubmittedBy = commandTarget.agentNetworkRest.createdById.ToString();
                    Shared.ScanName = commandTarget.agentNetworkRest.name;
                    discoverySummary.ScanType = "Network";
                }
                else
                {
                    Shared.ScanName = commandTarget.network.name;
                    discoverySummary.ScanName = commandTarget.network.name;
                    discoverySummary.SubmittedBy = commandTarget.network.createdById.ToString();
                    // Maps server network type names to display labels; any other value, including
                    // a null type, falls back to Network.
                    if (commandTarget.network.networkType == "domain_network")
                        discoverySummary.ScanType = "Domain";
                    else if (commandTarget.network.networkType == "sccm_network")
                        discoverySummary.ScanType = "SCCM Network";
                    else if (commandTarget.network.networkType == "cloud_network")
                        discoverySummary.ScanType = "Cloud Network";
                    else
                        discoverySummary.ScanType = "Network";
                }
                // Only the default Discovery type is refined by scan purpose:
                // update_existing_asset becomes Polling and scan_now_asset becomes Scan Now. Any
                // other purpose, and any type the caller passed in, is stored unchanged.
                if (type == "Discovery")
                {
                    if (commandTarget.scanPurpose == "update_existing_asset")
                    {
                        type = "Polling";
                    }
                    else if (commandTarget.scanPurpose == "scan_now_asset")
                    {
                        type = "Scan Now";
                    }
                }
                discoverySummary.Type = type;
                // New rows start In Progress; UpdateScanSummary is what later changes the status.
                discoverySummary.Status = "In Progress";
                discoverySummary.TotalAssets = totalAsset;
                Shared.dbManager.InsertIntoDiscoverySummary(discoverySummary);
                Shared.ScanId = Shared.dbManager.GetLastInsertedScanId();
                Shared.Logger.Debug($"Last inserted Scan Id : {Shared.ScanId}");
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while Prepairing Discovery Summary. ScanName : " + Shared.ScanName, ex);
            }
        }

        /// <summary>
        /// Looks up the stored row by scan name to learn whether a stop was requested elsewhere. If
        /// that row reads Stopping, the caller's summary is rewritten to Stop before saving, and
        /// isStop tells the caller to end the scan. A missing row leaves isStop false. isFinalCall
        /// is passed straight to the database update, and errors are logged with isStop still
        /// false.
        /// </summary>
        internal static void UpdateScanSummary(DiscoverySummary summary, out bool isStop, bool isFinalCall = false)
        {

            isStop = false;
            try
            {
                DiscoverySummary discoverySummary = Shared.dbManager.GetDiscoverySummary(summary.ScanName);

                if (discoverySummary?.Status == "Stopping")
                {
                    // Overwrites whatever status the caller set, so the stop is what gets
                    // persisted rather than being replaced by a progress update.
                    summary.Status = "Stop";
                    isStop = true;
                }
                Shared.dbManager.UpdateDiscoverySummary(summary, isFinalCall);
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while Prepairing Discovery Summary. ScanName : " + Shared.ScanName, ex);
            }
        }
        internal static List<string> GetIpListForDomainNetworkScan(ResolveCommandTarget commandTarget, Network network)
        {
            commandTarget.credentialsList = new List<CredentialsList>();
            CredentialsList credentials = new CredentialsList();
            credentials.userName = network.domainName + "\\" + network.username;
            credentials.password = network.password;
            credentials.discoveryType = "wmi";
            commandTarget.credentialsList.Add(credentials);
            List<string> hosts = LDAPService.GetAllAvailableMachines(network);
            Shared.Logger.Debug($"Host Count : {hosts.Count}");
            Shared.Logger.Info("Resolving Ips from host.");
            List<string> resolvedIps = NetworkUtils.GetAllIpsFromHosts(hosts);
            Shared.Logger.Info($"IP resolved from host. resolved Ips count : {resolvedIps?.Count}");
            return resolvedIps;
        }

        /// <summary>
        /// Same flow as GetIpListForDomainNetworkScan, but for an agent-side network definition and
        /// without the host count log.
        /// </summary>
        internal static List<string> GetIpListForDomainNetworkScanForAgent(ResolveCommandTarget commandTarget, AgentNetworkRest network)
        {
            commandTarget.credentialsList= new List<CredentialsList>();
            CredentialsList credentials = new CredentialsList();
            credentials.userName = network.domainName+"\\"+network.username;
            credentials.password= network.password;
            credentials.discoveryType = "wmi";
            commandTarget.credentialsList.Add(credentials);
            List<string> hosts= LDAPService.GetAllAvailableMachines(network);
            Shared.Logger.Info("Resolving Ips from host");
            List<string> resolvedIps= NetworkUtils.GetAllIpsFromHosts(hosts);
            Shared.Logger.Info($"IP resolved from host. resolved Ips count : {resolvedIps?.Count}");
            return resolvedIps;
        }
       /// <summary>
       /// Stores the command as commandId|state|networkId|uuid, UTF-8 encoded and then Base64,
       /// overwriting the previous file. For example, command 12 In Progress on network 5 is
       /// written as 12|In Progress|5| followed by the uuid. A null networkId leaves its field
       /// empty. The method returns false only when writing throws.
       /// </summary>
       internal static bool WriteCommandState(int commandId,string state, int? networkId, string uuid)
        {
            bool isSuccess= false;
            try
            {
                string content = $"{commandId}|{state}|{networkId}|{uuid}";
                byte[] contentBytes = Encoding.UTF8.GetBytes(content);
                string encodedContent = Convert.ToBase64String(contentBytes, 0, contentBytes.Length);
                File.WriteAllText(Shared.CommandStateFilePath, encodedContent);
                isSuccess = true;
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error While Writing Command State.", ex);
            }
            return isSuccess;
        }

        /// <summary>
        /// Reverses WriteCommandState. networkId and uuid are filled only when the decoded text
        /// contains In Progress, matched case-insensitively anywhere in it; the fields are then
        /// taken by the positions they were written in. networkId stays 0 if its field is not
        /// numeric. Status is empty when the file is missing or empty. Invalid Base64 or too few
        /// fields is caught and logged, keeping whatever was set so far.
        /// </summary>
        internal static string ReadCommandState(out int networkId, out string uuid)
        {
            string status = string.Empty;
            uuid= string.Empty;
            networkId = 0;
            try
            {
                if (File.Exists(Shared.CommandStateFilePath))
                {
                    status = File.ReadAllText(Shared.CommandStateFilePath);
                    if (!string.IsNullOrEmpty(status))
                    {
                        byte[] encodedBytes = Convert.FromBase64String(status);
                        string decodedContent = Encoding.UTF8.GetString(encodedBytes);
                        string[] splitParts = decodedContent.Split('|', StringSplitOptions.RemoveEmptyEntries);
                        if (decodedContent.IndexOf("In Progress", StringComparison.OrdinalIgnoreCase) != -1)
                        {
                            status = splitParts[0];
                            int.TryParse(splitParts[2], out networkId);
                            uuid = splitParts[3];
                        }
                    }
                }
                else
                {
                    Shared.Logger.Debug("Command State file does not exist.");
                }

            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error While Reading Command State.", ex);
            }
            return status;
        }


        /// <summary>
        /// Builds one plugin config for a batch of IPs, serialises it for the Go engine and returns
        /// the engine's output lines; any exception yields an empty list. The dynamic variable can
        /// hold either a PluginConfig or a ServiceDiscovery, with members bound at run time.
        /// Because of that, a property missing from the chosen type fails only when it is assigned.
        /// Every context in the batch gets the same settings, and DiscoveryType comes from the
        /// first credential only.
        /// </summary>
        internal List<string> PrepareAndExecuteDiscoveryProcessRefactored(List<string> batchedList,bool isWmiSSHCall= false)
        {
            List<string> result = new List<string>();
            try
            {
                dynamic pluginConfig = new PluginConfig();
                // Service discovery swaps in a config that also carries the asset id and the
                // pattern ids keyed by service discovery task id.
                if (_commandTarget.scanPurpose == "service_discovery")
                {
                    pluginConfig = new ServiceDiscovery();
                    pluginConfig.isServiceDiscovery = _commandTarget.scanPurpose == "service_discovery";
                    pluginConfig.assetId = _commandTarget.assetId;
                    pluginConfig.patternIdsByServiceDiscoveryTaskIds = _commandTarget.patternIdsByServiceDiscoveryTaskIds;
                }
                pluginConfig.DiscoveryContexts = new List<IDiscoveryContext>();
                pluginConfig.DiscoveryCredentialProfiles = GetCredentialProfilesRefactored();
                // Three exclusive context shapes. With a proxy, the timeout is included only when
                // positive and is otherwise sent as an empty string. Without a proxy but with a
                // positive timeout, the timeout is set. Only the last shape, used when there is
                // neither, carries the process-name and CI-type filters.
                if (_commandTarget.proxyConfig != null)
                {
                    pluginConfig.DiscoveryContexts.AddRange(batchedList.Select(x => new DiscoveryContextRefactoredWithProxy
                    {
                        ObjectIp = x,
                        timeout = _commandTarget.network?.timeout > 0 ? Convert.ToString(_commandTarget.network.timeout) : string.Empty,
                        scanLinuxSoftwareData = _commandTarget.scanLinuxSoftwareData,
                        DiscoveryType = _commandTarget.credentialsList?.FirstOrDefault()?.discoveryType,
                        enableVMDiscoveryOnHyperV = _commandTarget.enableVMDiscoveryOnHyperV,
                        proxyPort = _commandTarget.proxyConfig.port,
                        proxyUsername = _commandTarget.proxyConfig.username,
                        proxyPassword = _commandTarget.proxyConfig.password,
                        proxyHost = _commandTarget.proxyConfig.host,
                        proxyIsEnabled = _commandTarget.proxyConfig.isEnabled
                    }));
                }
                else if (_commandTarget.network?.timeout > 0)
                {
                    pluginConfig.DiscoveryContexts.AddRange(batchedList.Select(x => new DiscoveryContextRefactored
                    {
                        ObjectIp = x,
                        timeout = Convert.ToString(_commandTarget.network.timeout),
                        scanLinuxSoftwareData = _commandTarget.scanLinuxSoftwareData,
                        DiscoveryType = _commandTarget.credentialsList?.FirstOrDefault()?.discoveryType,
                        enableVMDiscoveryOnHyperV = _commandTarget.enableVMDiscoveryOnHyperV
                    }));
                }
                else
                {
                    pluginConfig.DiscoveryContexts.AddRange(batchedList.Select(x => new DiscoveryContextRefactored
                    {
                        ObjectIp = x,
                        scanLinuxSoftwareData = _commandTarget.scanLinuxSoftwareData,
                        DiscoveryType = _commandTarget.credentialsList?.FirstOrDefault()?.discoveryType,
                        processNames = _commandTarget.processNametoFilterRunningProcess,
                        ciTypeList = _commandTarget.ciTypesForRunningProcesses,
                        enableVMDiscoveryOnHyperV = _commandTarget.enableVMDiscoveryOnHyperV
                    }));
                }
                // isWmiSSHCall is passed unchanged to the process launcher along with the
                // serialised config.
                string jsonStrForGo = Common.CreateConfigFileForGo(pluginConfig);
                Shared.Logger.Info($"Calling Go Console to perform Discovery. ScanLinuxSoftwaredata : {_commandTarget.scanLinuxSoftwareData}");
                result = Common.InvokeGoProcessAndWaitForOutput(jsonStrForGo, isWmiSSHCall);
                Shared.Logger.Info($"Go Application Completed task. result count : {result?.Count}");
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("error while invoking and getting result from discovery console.", ex);
            }
            return result;
        }

        /// <summary>
        /// Keeps only credentials whose discovery type appears in
        /// DiscoveryService.discoveryTypeList. For each, it decrypts the password, passphrase and
        /// SSH key, then re-encodes the decrypted key text as Base64 of its UTF-8 bytes; null
        /// secrets stay null. If decryption throws part way, the profiles built so far are
        /// returned. A null credential list is caught the same way and gives an empty list.
        /// </summary>
        private List<DiscoveryCredentialProfile> GetCredentialProfilesRefactored()
        {
            List<DiscoveryCredentialProfile> discoveryProfiles = new List<DiscoveryCredentialProfile>();
            try
            {
               
                var credentialList = _commandTarget.credentialsList.Where(x => DiscoveryService.discoveryTypeList.Contains(x.discoveryType)).ToList();
                foreach (var credentials in credentialList)
                {
                    string decryptedSshKeyString = credentials.sshKey != null ? CryptoUtil.DecryptStringAES(credentials.sshKey) : null;
                    string encodedSshKeyString = null;
                    if (decryptedSshKeyString != null)
                    {
                        byte[] sshKeyBytes = Encoding.UTF8.GetBytes(decryptedSshKeyString);
                        encodedSshKeyString = Convert.ToBase64String(sshKeyBytes, 0, sshKeyBytes.Length);

                    }
                    discoveryProfiles.Add(new DiscoveryCredentialProfile()
                    {
                        username = credentials.userName,
                        password = credentials.password != null ? CryptoUtil.DecryptStringAES(credentials.password) : null,
                        port = credentials.port,
                        DiscoveryType = credentials.discoveryType,
                        authType = credentials.authType,
                        sshKey = encodedSshKeyString,
                        sshPassphrase = credentials.sshPassphrase != null ? CryptoUtil.DecryptStringAES(credentials.sshPassphrase) : null,
                        isPoller= true
                    });
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while Getting Credential List.", ex);
            }
            return discoveryProfiles;
        }

        internal bool SendDiscoveredDataToServer(DiscoveredDataToSend discoveredData)
        {
            bool result = false;
            return result;
        }

        /// <summary>
        /// Decodes Base64 engine output into UTF-8 JSON text; invalid or null input is logged and
        /// gives an empty string.
        /// </summary>
        internal string GetJsonStringFromGoResult(string goResult)
        {
            string jsonData = string.Empty;
            try
            {
                byte[] encodedBytes = Convert.FromBase64String(goResult);
                jsonData = Encoding.UTF8.GetString(encodedBytes);
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error While getting json Data from Go Result.", ex);
            }
            return jsonData;
        }

        /// <summary>
        /// Refreshes the local command definitions file from the server. The existing file is
        /// deleted and rewritten only when the returned data passes IsNotNullOrWhiteSpace.
        /// Otherwise, or on any error, whatever file already exists is left in place for use.
        /// </summary>
        internal void DownloadCommandFile()
        {
            try
            {
                string commandFile = Path.Combine(Shared.DiscoveryCommandPath,"melrora-command.json");
                string commandFileData = _restService.GetOSCommandsData();
                if (commandFileData.IsNotNullOrWhiteSpace())
                {
                    if (File.Exists(commandFile))
                    {
                        IOUtil.DeleteFile(commandFile, 3);
                    }
                    File.WriteAllText(commandFile, commandFileData);
                    Shared.Logger.Info("Command File Updated.");
                }
                else
                {
                    Shared.Logger.Info("Default Command file will be used.");
                }

            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while downloading command file from server.", ex);
            }
        }

        /// <summary>
        /// Writes app.config for the Go engine with the server URL and an ALLOW_INSECURE flag,
        /// which is false only when AllowInsecure is 0; a value of 2, for example, gives true. A
        /// failed write is retried once after 10 ms. After two failures the method returns with
        /// only the logged errors. break ends the loop after the first success, while continue
        /// skips it after a failure.
        /// </summary>
        internal void CreateAppConfigFile()
        {
            int retryCount = 2;
            while(retryCount > 0)
            {
                try
                {
                    string appConfigPath = Path.Combine(Shared.CurrentWorkingDirectory, "app.config");
                    File.WriteAllText(appConfigPath, $"MAIN_SERVER_URL={Shared.Configuration.ServerURL}\r\n" + $"ALLOW_INSECURE={(Shared.Configuration.AllowInsecure == 0 ? "false" : "true")}\r\n");
                }
                catch (Exception ex)
                {
                    retryCount--;
                    Thread.Sleep(TimeSpan.FromMilliseconds(10));
                    Shared.Logger.Error($"Error while writing app config file for GoEngine. Retry count : {retryCount} ", ex);
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Order matters here. app.config is written first, then version details are fetched once
        /// and feed both the runtime check and the executor checksum comparison. The runtime
        /// archive is downloaded and extracted only when the server version is newer than the local
        /// one. pattern-executor.exe is downloaded when it is missing or when its SHA checksum
        /// differs, case-insensitively, from the server's. A missing go-executor-checksum key
        /// throws and is logged, which skips the executor update.
        /// </summary>
        internal void ProcessCMDBPreRequisite()
        {
            try
            {
                CreateAppConfigFile();

                string goRuntimeDirPath = Path.Combine(Shared.CurrentWorkingDirectory, "runtime");

                Dictionary<string, string> versionDetails = _restService.GetVersionDetails();

                bool isRuntimeDownloadRequired = CheckIsDownloadRequired(versionDetails, goRuntimeDirPath);

                if (isRuntimeDownloadRequired)
                {
                    _restService.DownloadGoRuntime();
                    // After the download call, the archive is read from runtime.7z in the working
                    // directory and unpacked into the runtime folder, which is created first if
                    // absent.
                    string goRuntimePath = Path.Combine(Shared.CurrentWorkingDirectory, "runtime.7z");
                    IOUtil.CreateDirectoryIfNotExist(goRuntimeDirPath);
                    ProcessUtil.ExtractZip(goRuntimePath, goRuntimeDirPath);
                }

                string patternExecutor = Path.Combine(Shared.CurrentWorkingDirectory, "pattern-executor.exe");

                if (!File.Exists(patternExecutor))
                {
                    _restService.DownloadPatternExecutor();
                }
                else
                {
                    string localPatternExecutorChecksum = CryptoUtil.GetSHAChecksum(patternExecutor);
                    if (!string.Equals(versionDetails["go-executor-checksum"], localPatternExecutorChecksum, StringComparison.OrdinalIgnoreCase))
                    {
                        _restService.DownloadPatternExecutor();
                    }
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error($"Error while processing PreRequisite. ", ex);
            }

        }

        private void UpdateEnvironmentVariables(string pathName,string goRootPath)
        {
            try
            {
                string safePathName = pathName?.Replace("'", "''");
                string safeGoRootPath = goRootPath?.Replace("'", "''");
                string powerShellScript = $"Set-ItemProperty -Path 'HKLM:\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Environment' -Name '{safePathName}' -Value '{safeGoRootPath}'";
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -ExecutionPolicy Bypass -Command \"" + powerShellScript + "\"",
                    Verb = "runas",
                    UseShellExecute = true
                };

                try
                {
                    Process process = Process.Start(startInfo);
                    process.WaitForExit();

                    Shared.Logger.Info("Environment variable set successfully.");
                }
                catch (Exception ex)
                {
                    Shared.Logger.Error("Error setting environment variable: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error($"Error while setting Environment Variables. ", ex);
            }
        }


        private void UpdatePathEnvironmentVariable(string goBinPath)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment",true))
                {

                    if (key == null)
                        throw new InvalidOperationException("Registry key 'SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Environment' not found.");


                    string currentPath = key.GetValue("Path").ToString();
                    // Check if the goBinPath is already in the Path
                    if (!currentPath.Split(';').Contains(goBinPath, StringComparer.OrdinalIgnoreCase))
                    {
                        string newPath = currentPath + ";" + goBinPath;

                        // Update the PATH variable
                        key.SetValue("Path", newPath);
                        Shared.Logger.Info("Path Environment Variable Updated Successfully!");
                    }
                    else
                    {
                        Shared.Logger.Warn("The specified path is already in the PATH environment variable.");
                    }

                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error updating PATH Envrionment Variable: " + ex.Message +" ", ex);  
            }
        }

        /// <summary>
        /// Starts from requiring a download. The server version, or 1.0.0 when the key is absent,
        /// is compared with the installed Go version, and the download is skipped only when the
        /// server's version is not newer. For server 1.21.5 and local 1.21.5 nothing is downloaded;
        /// with local 1.20.0 it is. A parse or process failure keeps the true default.
        /// </summary>
        private bool CheckIsDownloadRequired(Dictionary<string, string> versionDetails, string localRuntimeDirectory)
        {
            bool result = true;
            try
            {
                string currentRuntimeVersion = "1.0.0";

                if (versionDetails.ContainsKey("go-runtime-version"))
                    currentRuntimeVersion = versionDetails["go-runtime-version"];

                Version currentRuntimeVersionObj = Version.Parse(currentRuntimeVersion);

                string localGoVersion = GetGoVersion(localRuntimeDirectory);

                Version localVersionObj = Version.Parse(localGoVersion);

                if (currentRuntimeVersionObj <= localVersionObj)
                {
                    result = false;
                }

            }
            catch (Exception ex)
            {
                Shared.Logger.Error("error while getting golang version. chances is go is not installed in this machine.", ex);
            }
            return result;
        }

        /// <summary>
        /// Prefers the bundled go.exe under runtime\go\bin and runs it from its own directory;
        /// without it, cmd resolves go from PATH. Standard output is read to the end before
        /// WaitForExit, so a full output pipe cannot stall the child process.
        /// </summary>
        private string GetGoVersion(string localRuntimeDirectory)
        {
            Process process = new Process();
            process.StartInfo.FileName = "cmd.exe";
            process.StartInfo.Arguments = "/c go version";

            string localRuntimeExePath = Path.Combine(localRuntimeDirectory, "go", "bin", "go.exe");
            if (File.Exists(localRuntimeExePath))
            {
                process.StartInfo.Arguments = "/c \"" + localRuntimeExePath + "\" version";
                process.StartInfo.WorkingDirectory = Path.GetDirectoryName(localRuntimeExePath);
            }

            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.UseShellExecute = false;
            process.Start();

            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            // The output will be something like "go version go1.21.5 windows/amd64"
            // We'll extract the version part "1.21.5"
            string[] output_parts = output.Split(' ');
            if (output_parts.Length >= 2 && output_parts[0] == "go")
            {
                return output_parts[2].Replace("go","").Trim();
            }

            Shared.Logger.Error("Error: Could not parse go version output.");
            // 0.0.0 is below the 1.0.0 default and any real server version, so
            // CheckIsDownloadRequired then asks for a runtime download.
            return "0.0.0"; // Error version
        }
    }
}
