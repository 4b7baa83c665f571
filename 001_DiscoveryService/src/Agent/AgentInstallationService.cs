/*
 * Runs one agent install or uninstall command against a set of hosts and reports the outcome for
 * each host. HandleAgentInstallationRequest turns the command's network target into an IP list. It
 * then probes each host over SSH and then WMI with the command's credentials, to learn its
 * platform, OS, architecture and a working login. It posts an initial record for every IP, then
 * works through the IPs in batches: for each reachable host and each requested agent type it
 * downloads a build, checks what is already installed, and runs the installer or uninstaller.
 * After every batch it posts the statuses, updates the scan summary and stops early if a stop was
 * requested; the lookup maps filled by the constructor and CommandTarget are shared by all steps.
 */
using DiscoveryService.DTO;
using DiscoveryService.Operations;
using DiscoveryService.Utils;
using RestSharp;
using static DiscoveryService.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

namespace DiscoveryService.Agent
{
    class AgentInstallationService : IPollerService
    {
        /// <summary>
        /// Get-only dependencies, set once in the constructor; CommandTarget carries the command
        /// id, progress id, action, credentials, auth token and network target that every step
        /// reads.
        /// </summary>
        public Configuration Config { get; }
        public RestService RestService { get; }
        public ResolveCommandTarget CommandTarget { get; }
        public PollerConfiguration PollerConfig { get; }

        /// <summary>
        /// Maps an agent type to the uninstall script name that is run from /usr/local/bin on
        /// non-Windows hosts; "rdp" and "vnc" share one script, and so do "discovery" and
        /// "discovery_with_rdp".
        /// </summary>
        Dictionary<string, string> linuxAgentShFileMap = new Dictionary<string, string>();
        /// <summary>
        /// Maps an agent type to the installed product name used when querying a Windows host for
        /// the product's identifying number and version; "discovery_with_remotely" has an entry
        /// here but none in the script map.
        /// </summary>
        Dictionary<string, string> agentTypeProductNameMapping = new Dictionary<string, string>();


        public AgentInstallationService(DTO.Configuration config, RestService restService,
            ResolveCommandTarget commandTarget, PollerConfiguration pollerConfig)
        {
            Config = config;
            RestService = restService;
            CommandTarget = commandTarget;
            PollerConfig = pollerConfig;
            // Must run once per instance: Dictionary.Add throws on a duplicate key, so filling the
            // maps a second time would fail.
            InitializeDefaults();
        }

        void InitializeDefaults()
        {
            linuxAgentShFileMap.Add("discovery", "zenrerix_uninstall_discovery_agent.sh");
            linuxAgentShFileMap.Add("discovery_with_rdp", "zenrerix_uninstall_discovery_agent.sh");
            linuxAgentShFileMap.Add("rdp", "zenrerix_uninstall_rdpwrapper_agent.sh");
            linuxAgentShFileMap.Add("vnc", "zenrerix_uninstall_rdpwrapper_agent.sh");

            agentTypeProductNameMapping.Add("discovery", "Zenrerix ServiceOps WinAgent");
            agentTypeProductNameMapping.Add("discovery_with_rdp", "Zenrerix ServiceOps WinAgent");
            agentTypeProductNameMapping.Add("vnc", "Zenrerix RDP WinServer");
            agentTypeProductNameMapping.Add("rdp", "Zenrerix RDP WinServer");
            agentTypeProductNameMapping.Add("discovery_with_remotely", "Zenrerix ServiceOps WinAgent");

        }

        /// <summary>
        /// Drives the whole command; it never throws to the caller, because every failure ends in
        /// the outer catch, which still closes the progress record and the summary.
        /// </summary>
        internal void HandleAgentInstallationRequest()
        {
            DiscoverySummary summary = new DiscoverySummary();
            try
            {
                Logger.Info($"Starting Process for Command : {CommandTarget.commandId}");
                List<string> ipList = new List<string>();
                // Captured once and used inside the per-IP loop for the agent types and the
                // optional host override.
                var nRest = CommandTarget.agentNetworkRest;
                ipList = GetIPDetailsFromCommandNetwork();
                // Worked example, taking 10 as the batch size: 25 IPs give batches of indexes 0–9,
                // 10–19 and 20–24, and processedMachines goes 10, 20, 30.
                var batchSize = BatchConfig.BATCH_SIZE;
                var processedMachines = 0;

                // The summary's total is the number of IPs found, before any host is probed; the
                // label depends only on whether action is exactly "install".
                DiscoveryCommonOperations.PrepareAndInsertSummary(CommandTarget, out summary, ipList.Count, (CommandTarget.action == "install") ? "Agent Installation" : "Agent UnInstallation");


                // Probing is done for every IP up front, before any batch starts, so credentials
                // are resolved once per host.
                Dictionary<string, MachineDetail> machineDetails = GetIpWiseMachineDetail(ipList);
                var lstAgentInstallationData = RestService.GetAgentInstallationQueries();

                // createCall true with finalCall false marks this first push as the one that
                // creates the per-IP rows on the server.
                AgentIpData agentIpData = new AgentIpData();
                agentIpData.finalCall = false;
                agentIpData.createCall = true;
                agentIpData.agentIpAddressStatusRestList = new List<AgentIpAddressStatusRestList>();
                var agentBuildHashCodes = RestService.GetAgentBuildHashCode();

                // An IP that is missing from machineDetails (its probe threw) is still posted
                // here, but with only its address set.
                foreach (string ip in ipList)
                {
                    AgentIpAddressStatusRestList data = new AgentIpAddressStatusRestList();
                    data.ipAddress = ip;
                    if (machineDetails.ContainsKey(ip) && machineDetails[ip].Errors.Count == 0)
                    {
                        var mDetail = machineDetails[ip];
                        data.platform = mDetail.Platform;
                        data.osName = mDetail.OSName;
                        data.arch = mDetail.Architecture;
                        data.agentProgressDataId = CommandTarget.progressId;
                    }
                    else if (machineDetails.ContainsKey(ip))
                    {
                        var mDetail = machineDetails[ip];
                        data.errorLog = mDetail.Errors;
                        data.agentProgressDataId = CommandTarget.progressId;
                    }
                    agentIpData.agentIpAddressStatusRestList.Add(data);
                }

                Logger.Info("sending IpData of Agent.");
                RestService.PushIpDataWithOSDetail(CommandTarget.progressId, agentIpData);
                Logger.Info("IpData of Agent Sent.");

                while (processedMachines < ipList.Count)
                {
                    
                    // Skip/Take never goes past the end, so the last batch is simply shorter;
                    // processedMachines may overshoot the count, which the final-call check below
                    // allows for.
                    var lstIp = ipList.Skip(processedMachines).Take(batchSize).ToList();
                    Logger.Debug($"Total Machines to Scan in Current Batch : {ipList.Count}");
                    processedMachines += batchSize;
                    // Each batch posts only the statuses gathered in that batch, so the list is
                    // replaced rather than cleared.
                    agentIpData.agentIpAddressStatusRestList = new List<AgentIpAddressStatusRestList>();
                    int totalDiscoveredMachines = 0;

                    foreach (var ip in lstIp)
                    {
                        // One flag per host, shared by every agent type: a failure on any one type
                        // marks the whole host as failed.
                        bool hasErrorInMachineAgentInstallStatus = false;

                        MachineDetail mDetail = null;
                        // Hosts missing from machineDetails get no status row in this loop at all.
                        if (machineDetails.ContainsKey(ip))
                        {
                            AgentIpAddressStatusRestList statusData = new AgentIpAddressStatusRestList();
                            List<string> errorList = new List<string>();
                            mDetail = machineDetails[ip];
                            // Hosts whose probe already failed are reported as failed without
                            // trying any agent type.
                            if (machineDetails[ip].Errors.Count > 0)
                            {
                                hasErrorInMachineAgentInstallStatus = true;
                                errorList.AddRange(machineDetails[ip].Errors);
                                statusData.ipAddress = ip;
                                statusData.platform = mDetail.Platform;
                                statusData.osName = mDetail.OSName;
                                statusData.arch = mDetail.Architecture;
                                statusData.agentProgressDataId = CommandTarget.progressId;
                                statusData.status = (!hasErrorInMachineAgentInstallStatus);
                                statusData.errorLog = errorList;
                                agentIpData.agentIpAddressStatusRestList.Add(statusData);
                            }
                            else
                            {
                                foreach (var agentType in nRest.agentType)
                                {
                                    try
                                    {
                                        // Builds a display name by upper-casing the first letter
                                        // and turning underscores into spaces; for example
                                        // "discovery_with_rdp" becomes "Discovery with rdp".
                                        string nameOfAgent = agentType[0].ToString().ToUpper() + agentType.Replace("_", " ").Substring(1);
                                        string agentTypeToCheck = agentType;
                                        // The combined type reuses the install-query entry of
                                        // plain "discovery".
                                        if (agentType == "discovery_with_rdp")
                                        {
                                            agentTypeToCheck = "discovery";
                                        }

                                        Logger.Debug($"Agent Type : {agentType} and Type to check for Uninstallation: {agentTypeToCheck}");

                                        // May be null when no entry has that name; the Windows
                                        // branches below then skip the product check and take the
                                        // generic path.
                                        var installData = lstAgentInstallationData.FirstOrDefault(x => x.name == agentTypeToCheck);

                                        Logger.Info($"Installing Agent of type : {agentType} into {ip} machine.");
                                        AgentData data = new AgentData();
                                        data.UserName = mDetail.UserName;
                                        data.Password = mDetail.Password;
                                        data.Platform = mDetail.Platform;
                                        data.URL = PollerConfig.ServerURL;
                                        data.MachineName = ip;
                                        // Every request is sent as secure and carries the
                                        // command's auth token; without a token the type is
                                        // skipped before any download.
                                        data.isSecure = true;
                                        data.secureAuthToken = CommandTarget.secureAuthToken;

                                        if (String.IsNullOrEmpty(data.secureAuthToken))
                                        {
                                            Logger.Debug(String.Format("Invalid credential profile.", ""));
                                            errorList.Add(String.Format("Invalid credential profile.", ""));
                                            hasErrorInMachineAgentInstallStatus = true;
                                            // Moves on to the next agent type; the error already
                                            // marks the host as failed.
                                            continue;
                                        }
                                        // When pollerCommunication is true, the agent is pointed
                                        // at the network's own host instead of the poller's server
                                        // URL.
                                        if (nRest != null)
                                        {
                                            if (nRest.pollerCommunication.GetValueOrDefault())
                                            {
                                                data.URL = nRest.host;
                                                Logger.Info("using host " + nRest.host + " as server.");
                                            }
                                        }

                                        try
                                        {
                                            string msiFilePath = "";
                                            // The build file path comes back through the out
                                            // parameter; if the download throws, the path stays
                                            // empty and the block below is skipped, but the host
                                            // is still marked as failed.
                                            RestService.DownloadSetupFile(agentType, mDetail, agentBuildHashCodes, out msiFilePath);
                                            Logger.Debug("Agent path : " + msiFilePath);
                                            data.MsiFilePath = msiFilePath;
                                        }
                                        catch (Exception ex)
                                        {
                                            errorList.Add("Agent build download fail.");
                                            data.MsiFilePath = "";
                                            Logger.Error("Error while downloading agent build of type : " + agentType + ". ",
                                                ex);
                                            hasErrorInMachineAgentInstallStatus = true;
                                        }

                                        if ((!string.IsNullOrEmpty(data.MsiFilePath)))
                                        {
                                            // Only the exact platform "windows" uses the Windows
                                            // installer; unix, mac, linux and any other value go
                                            // through SSH.
                                            IAgentInstaller agentInstaller = (mDetail.Platform == "windows") ? new WindowsAgentInstaller() : new SSHInstaller();
                                            bool installResult = false;

                                            bool executionStarted = false;

                                            string resultMessage = string.Empty;

                                            // Any action other than exactly "install" is handled
                                            // as an uninstall.
                                            if (CommandTarget.action == "install")
                                            {
                                                bool installationAllowed = false;
                                                if (installData != null && mDetail.Platform == "windows")
                                                {
                                                    // Returns the identifying number and the installed
                                                    // version of the named product; an agent type with
                                                    // no mapping falls back to the default product name.
                                                    var installedProduct = WMIUtil.GetProductIdentifyingNumberUsingRemCom(ip, data.UserName, data.Password, agentTypeProductNameMapping.ContainsKey(agentType) ? agentTypeProductNameMapping[agentType]  : "Zenrerix ServiceOps WinAgent");
                                                    var identifyingNumber = installedProduct.Item1;
                                                    var installedAgentBuildVersion = installedProduct.Item2;
                                                    // The version of the downloaded build is read from
                                                    // its MSI ProductVersion property, for comparison
                                                    // with the installed one.
                                                    var currentAgentBuildVersion = SysUtility.GetMSIProperty(data.MsiFilePath, "ProductVersion");
                                                    if (!string.IsNullOrEmpty(currentAgentBuildVersion) && !string.IsNullOrEmpty(installedAgentBuildVersion))
                                                    {
                                                        //Compare versions
                                                        var result = SysUtility.CompareVersion(installedAgentBuildVersion, currentAgentBuildVersion);
                                                        if (result == 0)
                                                        {
                                                            errorList.Add(String.Format("{0} Agent is already installed", nameOfAgent));
                                                            hasErrorInMachineAgentInstallStatus = true;
                                                        }
                                                        else if (result < 0)
                                                        {
                                                            errorList.Add(String.Format("{0} Agent is updated", nameOfAgent));
                                                            installationAllowed = true;
                                                        }
                                                    }
                                                    else if (string.IsNullOrEmpty(installedAgentBuildVersion))
                                                    {
                                                        //permit install if not already installed on the host
                                                        installationAllowed = true;
                                                    }
                                                }
                                                else if (mDetail.Platform == "unix" || mDetail.Platform == "mac")
                                                {
                                                    Logger.Debug("Checking Agent Installation Status..");

                                                    var isAgentInstalled = GetAgentInstallStatus(data, mDetail, agentType);

                                                    if (isAgentInstalled)
                                                    {
                                                        errorList.Add(String.Format("{0} Agent is already installed", nameOfAgent));
                                                        installationAllowed = false;
                                                        hasErrorInMachineAgentInstallStatus = true;
                                                    }
                                                    else
                                                    {
                                                        installationAllowed = true;
                                                    }
                                                }
                                                else
                                                {
                                                    // Reached by Windows hosts with no install-query
                                                    // entry and by any other platform value; these
                                                    // install without a presence check.
                                                    installationAllowed = true;
                                                }

                                                if (installationAllowed)
                                                {
                                                    executionStarted = true;
                                                    Logger.Debug("Starting Agent Installation.");
                                                    // The returned boolean is the success flag that is
                                                    // checked after both the install and uninstall
                                                    // paths.
                                                    installResult = agentInstaller.InstallAgent(data);
                                                    Logger.Info($"Agent Installation Result code : {installResult}");
                                                }
                                            }
                                            else
                                            {
                                                bool uninstallationAllowed = false;
                                                if (installData != null && mDetail.Platform == "windows")
                                                {
                                                    // For the combined type the RDP product is looked up
                                                    // and removed first; the discovery product is
                                                    // removed afterwards by the fallback below.
                                                    string productAgentType = agentType;
                                                    if (agentType == "discovery_with_rdp")
                                                    {
                                                        productAgentType = "rdp";
                                                    }
                                                    var installedProduct = WMIUtil.GetProductIdentifyingNumberUsingRemCom(ip, data.UserName, data.Password, agentTypeProductNameMapping.ContainsKey(productAgentType) ? agentTypeProductNameMapping[productAgentType] : "Zenrerix ServiceOps WinAgent");
                                                    var identifyingNumber = installedProduct.Item1;
                                                    // An empty or whitespace identifying number means
                                                    // the product is not present, so the uninstall is
                                                    // refused as an error.
                                                    if (string.IsNullOrEmpty(identifyingNumber) || string.IsNullOrWhiteSpace(identifyingNumber))
                                                    {
                                                        Logger.Debug("Identifying number is empty.");
                                                        errorList.Add(String.Format("{0} Agent is not installed", ""));
                                                        hasErrorInMachineAgentInstallStatus = true;
                                                    }
                                                    else
                                                    {
                                                        var psexe = installData.psexe.FirstOrDefault(x => x.type == "agent_uninstallation");
                                                        if (psexe != null)
                                                        {
                                                            // The uninstall command is the query template with
                                                            // its ${IdentifyingNumber} placeholder replaced; if
                                                            // there is no "agent_uninstallation" entry, nothing
                                                            // runs and no error is recorded.
                                                            data.Query = psexe.query?.Replace("${IdentifyingNumber}", identifyingNumber);
                                                            uninstallationAllowed = true;
                                                        }
                                                    }
                                                }
                                                else if (mDetail.Platform == "unix" || mDetail.Platform == "mac")
                                                {
                                                    Logger.Debug("Checking Agent Installation Status..");

                                                    var isAgentInstalled = GetAgentInstallStatus(data, mDetail, agentType);

                                                    if (!isAgentInstalled)
                                                    {
                                                        errorList.Add(String.Format("{0} Agent is not installed", ""));
                                                        uninstallationAllowed = false;
                                                        hasErrorInMachineAgentInstallStatus = true;
                                                    }
                                                    else
                                                    {
                                                        var agentPath = "/usr/local/bin";
                                                        var fileNameOnDevice = linuxAgentShFileMap.ContainsKey(agentType) ? linuxAgentShFileMap[agentType] : "";
                                                        // Pipes the password into sudo -S so the uninstall
                                                        // script runs without a prompt; the password is
                                                        // quoted with single quotes, which is why any quote
                                                        // inside it is escaped.
                                                        data.Query = $"echo -e '{EscapeSingleQuotes(mDetail.Password)}\n' | sudo -S {agentPath}/./{fileNameOnDevice}";
                                                        uninstallationAllowed = true;
                                                    }
                                                }
                                                else
                                                {
                                                    // Used for Windows hosts with no install-query entry
                                                    // and for platforms such as "linux"; an agent type
                                                    // with no script mapping leaves the file name empty.
                                                    var agentPath = "/usr/local/bin";
                                                    var fileNameOnDevice = linuxAgentShFileMap.ContainsKey(agentType) ? linuxAgentShFileMap[agentType] : "";
                                                    data.Query = $"echo -e '{EscapeSingleQuotes(mDetail.Password)}\n' | sudo -S {agentPath}/./{fileNameOnDevice}";
                                                    uninstallationAllowed = true;
                                                }

                                                if (uninstallationAllowed)
                                                {
                                                    executionStarted = true;
                                                    installResult = agentInstaller.UnInstallAgent(data, out resultMessage);
                                                    if (mDetail.Platform == "windows" && agentType == "discovery_with_rdp")
                                                    {
                                                        // For the combined type on Windows, the result and
                                                        // message of the second uninstall replace those of
                                                        // the first.
                                                        installResult = PerformUnInstallationOfDiscoveryAsFallback(agentInstaller, data, lstAgentInstallationData, ip, installResult, out resultMessage);
                                                    }
                                                }
                                            }
                                            // A false result counts as a failure only if an
                                            // installer actually ran; a refused or skipped step
                                            // was already handled above. The installer's own
                                            // message is preferred over the generic text.
                                            if (!installResult & executionStarted)
                                            {
                                                if (!string.IsNullOrEmpty(resultMessage))
                                                {
                                                    errorList.Add(resultMessage);
                                                }
                                                else
                                                {
                                                    errorList.Add(
                                                        "File sharing or user access control may be disable on remote host.");
                                                }
                                                hasErrorInMachineAgentInstallStatus = true;
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        errorList.Add("File sharing or user access control may be disable on remote host.");
                                        Logger.Error("Error while installing agent of type : " + agentType + ". ",
                                            ex);
                                        hasErrorInMachineAgentInstallStatus = true;
                                    }
                                }
                                // One status row per reachable host, built after all agent types
                                // are done; status is true only if no type set the error flag.
                                statusData.ipAddress = ip;
                                statusData.platform = mDetail.Platform;
                                statusData.osName = mDetail.OSName;
                                statusData.arch = mDetail.Architecture;
                                statusData.agentProgressDataId = CommandTarget.progressId;
                                statusData.status = (!hasErrorInMachineAgentInstallStatus);
                                statusData.errorLog = errorList;
                                agentIpData.agentIpAddressStatusRestList.Add(statusData);
                                // The discovered count in the summary therefore counts hosts, not
                                // agent installs.
                                if (statusData.status)
                                {
                                    totalDiscoveredMachines++;
                                }
                            }
                        }
                    }
                    // finalCall is set only on the batch that reaches or passes the IP count; a
                    // stop request before then leaves it false.
                    if (processedMachines >= ipList.Count)
                    {
                        agentIpData.finalCall = true;
                    }
                    // Every batch push after the first updates the existing rows instead of
                    // creating new ones.
                    agentIpData.createCall = false;

                    Logger.Info("sending final data of Agent Installation.");
                    RestService.PushIpDataWithOSDetail(CommandTarget.progressId, agentIpData);
                    Logger.Info("final data of agent installation sent..");
                    summary.DiscoveredAssets += totalDiscoveredMachines;
                    if (agentIpData.finalCall)
                    {
                        // Only on the final batch are the not-discovered assets worked out, as
                        // total minus discovered; for example 25 IPs with 18 successes give 7.
                        summary.NotDiscoveredAssets = summary.TotalAssets - summary.DiscoveredAssets;
                        summary.Status = "Completed";
                    }
                    else
                        summary.Status = "In Progress";

                    // Also reports back whether a stop was requested for this scan, which is
                    // checked right after.
                    DiscoveryCommonOperations.UpdateScanSummary(summary, out bool requestedForStop, agentIpData.finalCall);
                    if (requestedForStop)
                    {
                        Logger.Debug("Stop Request Received hence stopping Agent Installation process.");

                        // Breaking out still reaches the success status update below; the
                        // remaining batches are simply never processed.
                        break;
                    }
                }

                RestService.UpdateCommandStatus(Config, CommandTarget.commandId, "success");
            }
            catch (Exception ex)
            {
                Logger.Error($"Error while Processing Agent Installation request. : {CommandTarget.commandId}", ex);
                try
                {
                    AgentIpData agentIpData = new AgentIpData();
                    agentIpData.finalCall = true;
                    agentIpData.createCall = false;
                    RestService.PushIpDataWithOSDetail(CommandTarget.progressId, agentIpData);
                    RestService.UpdateCommandStatus(Config, CommandTarget.commandId, "success");
                    // Every asset is counted as not discovered here; if the failure came before
                    // PrepareAndInsertSummary, this is the blank summary made at the start.
                    summary.NotDiscoveredAssets = summary.TotalAssets;
                    summary.Status = (agentIpData.finalCall) ? "Completed" : "In Progress";
                    DiscoveryCommonOperations.UpdateScanSummary(summary, out bool isRequestedForStop, agentIpData.finalCall);
                }
                catch { }
            }
        }


        /// <summary>
        /// Second uninstall step for "discovery_with_rdp" on Windows: it removes the discovery
        /// product after the RDP one. It starts from the first step's result and returns it
        /// unchanged if no query entry is found or an error is thrown.
        /// </summary>
        private bool PerformUnInstallationOfDiscoveryAsFallback(IAgentInstaller installer,
            AgentData agentData, List<AgentInstallationData> lstAgentInstallationData, string host,
            bool currentResult, out string agentUninstallmsg)
        {
            // The message is reset here, so the first uninstall's message is lost even when this
            // step runs nothing.
            agentUninstallmsg = string.Empty;
            var result = currentResult;
            try
            {
                Logger.Debug("Fallback Method called.");
                var installedProduct = WMIUtil.GetProductIdentifyingNumberUsingRemCom(host, agentData.UserName, agentData.Password, 
                    agentTypeProductNameMapping.ContainsKey("discovery") ? agentTypeProductNameMapping["discovery"] : "Zenrerix ServiceOps WinAgent");
                var identifyingNumber = installedProduct.Item1;
                Logger.Debug($"IdentifyingNumber of Agent : {identifyingNumber}");

                var agentTypeData = lstAgentInstallationData.FirstOrDefault(x => x.name == "discovery");
                if (agentTypeData != null)
                {
                    var psexe = agentTypeData.psexe.FirstOrDefault(x => x.type == "agent_uninstallation");
                    if (psexe != null)
                    {
                        // Overwrites the query that the first uninstall used; agentData is shared
                        // with the caller, so the change is visible after return.
                        agentData.Query = psexe.query?.Replace("${IdentifyingNumber}", identifyingNumber);
                        Logger.Debug("Starting UnInstallation in Fallback for second type of Agent.");
                        result = installer.UnInstallAgent(agentData,out agentUninstallmsg);
                        Logger.Debug($"Return Value of fallback : {result}");
                    }
                }
                else
                {
                    Logger.Debug("Agent installation data not found in fallback.");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error while uninstalling Agent of RDP as fallback. ", ex);
            }
            return result;
        }

        /// <summary>
        /// Makes a value safe to put inside a single-quoted shell string by turning each ' into
        /// '\'' , which closes the quote, adds an escaped quote and reopens it; for example a'b
        /// becomes a'\''b. A null value gives null.
        /// </summary>
        private static string EscapeSingleQuotes(string value)
        {
            return value?.Replace("'", "'\\''");
        }

        /// <summary>
        /// Decides whether an agent is already present on a mac, unix or linux host by listing the
        /// service definition directory over SSH and searching the output for known file names,
        /// ignoring case. Any other platform, an unknown agent type, a null reply or an exception
        /// all give false.
        /// </summary>
        private bool GetAgentInstallStatus(AgentData agentData, MachineDetail mDetail, string agentType)
        {
            bool result = false;
            try
            {
                // On mac the agents are found as launch daemon plist files.
                if (mDetail.Platform == "mac")
                {
                    var query = "echo -e '" + EscapeSingleQuotes(agentData.Password) + "\n' | sudo -S ls /Library/LaunchDaemons";
                    var res = SSHUtil.ExecuteCommandInLinuxMachine(agentData.MachineName,
                        agentData.UserName, agentData.Password, query);
                    if (agentType == "discovery")
                    {
                        if (res?.IndexOf("com.zenrerixserviceops.agent.plist", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            result = true;
                        }
                    }
                    else if (agentType == "rdp")
                    {
                        if (res?.IndexOf("com.zenrerixserviceops_rdpwrapper.agent.plist", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            result = true;
                        }
                    }
                    else if (agentType == "discovery_with_rdp")
                    {
                        if (res?.IndexOf("com.zenrerixserviceops.agent.plist", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            result = true;
                        }
                        if(result)
                        {
                            if(res?.IndexOf("com.zenrerixserviceops_rdpwrapper.agent.plist", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                result = true;
                            }
                            else
                            {
                                result = false;
                            }
                        }
                    }
                }
                else if (mDetail.Platform == "unix" || mDetail.Platform == "linux")
                {
                    var query = "echo -e '" + EscapeSingleQuotes(agentData.Password) + "\n' | sudo -S ls /etc/systemd/system";
                    var res = SSHUtil.ExecuteCommandInLinuxMachine(agentData.MachineName,
                        agentData.UserName, agentData.Password, query);
                    if (agentType == "discovery")
                    {
                        if (res?.IndexOf("zenrerix_serviceops.service", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            result = true;
                        }
                    }
                    else if (agentType == "vnc" || agentType == "rdp")
                    {
                        if (res?.IndexOf("zenrerix_rdpwrapper.service", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            result = true;
                        }
                    }
                    else if (agentType == "discovery_with_rdp")
                    {
                        if (res?.IndexOf("zenrerix_serviceops.service", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            result = true;
                        }
                        // The combined type again needs both service files to count as installed.
                        if (result)
                        {
                            if (res?.IndexOf("zenrerix_rdpwrapper.service", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                result = true;
                            }
                            else
                            {
                                result = false;
                            }
                        }
                    }
                }
                else
                {
                    Logger.Debug("Invalid platform to Identify Agent status.");
                }
                Logger.Debug($"Agent Installation Status : {result}");
            }
            catch (Exception ex)
            {
                Logger.Error("Error while checking Agent Installation Status " + ex.Message + ".");
            }
            return result;
        }


        /// <summary>
        /// Expands the command's network target into a list of IPs. It returns whatever was built
        /// so far, possibly empty, if an error is thrown.
        /// </summary>
        List<string> GetIPDetailsFromCommandNetwork()
        {
            List<String> ipList = new List<string>();
            try
            {
                var nRest = CommandTarget.agentNetworkRest;
               
                if (nRest.ipRangeType == "entire_network")
                {
                    // With both ends of the range set, every address between them is used.
                    if (nRest.ipRangeStart?.Length > 0 && nRest.ipRangeEnd?.Length > 0)
                    {
                        ipList = NetworkUtils.GetAllIpAddress(nRest.ipRangeStart, nRest.ipRangeEnd);
                    }
                    else
                    {
                        try
                        {
                            var ip = nRest.ipRangeStart;
                            var end = ip.Substring(0, ip.LastIndexOf('.')) + ".255";
                            Logger.Debug("Getting Ip List between : " + ip + " - " + end);
                            ipList = NetworkUtils.GetAllIpAddress(ip, end);
                            Logger.Debug($"Entire Network Ip count : {ipList?.Count}");
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("error while getting network detail. : ", ex);
                            ipList.Add(nRest.ipRangeStart);
                        }
                    }
                }
                else if (nRest.ipRangeType == "specific_range")
                {
                    if (nRest.ipRangeStart?.Length > 0 && nRest.ipRangeEnd?.Length > 0)
                    {
                        ipList = NetworkUtils.GetAllIpAddress(nRest.ipRangeStart,
                            nRest.ipRangeEnd);
                    }
                    else
                    {
                        // A range type with no end set gives just the start address.
                        ipList.Add(nRest.ipRangeStart);
                    }
                }
                else if (nRest.ipRangeType == "comma_separated_ips")
                {
                    // If no explicit IPs were given, the range fields are used instead, as for a
                    // specific range.
                    if (nRest.ipList == null || nRest.ipList?.Count == 0)
                    {
                        if (nRest.ipRangeStart?.Length > 0 && nRest.ipRangeEnd?.Length > 0)
                        {
                            ipList = NetworkUtils.GetAllIpAddress(nRest.ipRangeStart,
                                nRest.ipRangeEnd);
                        }
                        else
                        {
                            ipList.Add(nRest.ipRangeStart);
                        }
                    }
                    else
                    {
                        // The list entries may be of any type; each is converted to a string with
                        // ToString.
                        ipList = nRest.ipList.Cast<object>().Select(x => x.ToString()).ToList();
                    }
                }
                else if (CommandTarget.network.networkType == "domain_network")
                {
                    ipList = DiscoveryCommonOperations.GetIpListForDomainNetworkScanForAgent(CommandTarget, CommandTarget.agentNetworkRest);
                }

                if (CommandTarget.agentNetworkRest?.excludeIpListInScan?.Count > 0)
                {
                    Logger.Debug($"Excluding Machines from scan as per user input.");
                    // Except is a set operation, so besides dropping excluded IPs it also removes
                    // duplicates from the list.
                    ipList = ipList.Except(CommandTarget.agentNetworkRest.excludeIpListInScan).ToList();
                    Logger.Debug($"Machines Excluded from scan if any in exclude list.");
                }
                Logger.Debug($"Total Machine Count for Agent Installation.: {ipList?.Count} \t {string.Join(',', ipList)}");
            }
            catch (Exception ex)
            {
                Logger.Error("Error while GetIPDetailsFromCommandNetwork.", ex);
            }
            return ipList;
        }

        /// <summary>
        /// Probes each host with SSH first and WMI second, keeping the first one that answers. A
        /// host that answers to neither gets a detail holding one error per credential; a host
        /// whose probe throws is left out of the dictionary.
        /// </summary>
        Dictionary<string, MachineDetail> GetIpWiseMachineDetail(List<string> lstMachines)
        {
            Dictionary<string, MachineDetail> dictIpWiseMachineDetail = new Dictionary<string, MachineDetail>();
            foreach (var host in lstMachines)
            {
                try
                {
                    var mDetail = GetMachineDetailUsingSSH(host);

                    if (mDetail == null)
                    {
                        mDetail = GetMachineDetailUsingWMI(host);
                    }
                    if (mDetail == null)
                    {
                        mDetail = new MachineDetail();
                        foreach (var credential in CommandTarget.credentialsList)
                        {
                            mDetail.Errors?.Add(string.Format("Remotehost is not reachable with credential {0}",
                                credential.name));
                        }
                    }
                    // TryAdd keeps the first entry for a repeated IP and ignores the later ones.
                    dictIpWiseMachineDetail.TryAdd(host, mDetail);
                }
                catch (Exception ex)
                {
                    Logger.Error("Error while getting detail for machine : " + host + ". ", ex);
                }
            }
            return dictIpWiseMachineDetail;
        }

        /// <summary>
        /// Tries each credential in order and stops at the first one for which the WMI query
        /// returns an OS name or an architecture; null means no credential worked.
        /// </summary>
        MachineDetail GetMachineDetailUsingWMI(string host)
        {
            MachineDetail mDetail = null;
            var credentials = CommandTarget.credentialsList;
            foreach (var credential in credentials)
            {
                try
                {
                    var userName = credential.userName;
                    // The stored password is decrypted first and kept on the detail, so the later
                    // install and uninstall calls can log in with it.
                    var password = CryptoUtil.DecryptStringAES(credential.password);
                    var tuple = WMIUtil.ExecuteWMIAndGetMachineDetailUsingRemCom(host, userName, password);
                    if (tuple.Item2?.Length > 0 || tuple.Item1?.Length > 0)
                    {
                        mDetail = new MachineDetail();
                        mDetail.CredentialType = "WMI";
                        mDetail.OSName = tuple.Item1;
                        // Platform is always "windows" for a host found over WMI, which sends it
                        // to the Windows installer and the product checks later.
                        mDetail.Platform = "windows";
                        mDetail.Architecture = tuple.Item2;
                        mDetail.UserName = userName;
                        mDetail.Password = password;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("[Ignore Error] : ", ex);
                }
            }
            return mDetail;
        }

        /// <summary>
        /// Tries each credential over SSH and accepts the first that returns any of platform,
        /// architecture or OS name. The platform string from the host is used as given, so it
        /// decides the branches taken later.
        /// </summary>
        MachineDetail GetMachineDetailUsingSSH(string host)
        {
            MachineDetail mDetail = null;
            var credentials = CommandTarget.credentialsList;
            foreach (var credential in credentials)
            {
                try
                {
                    var userName = credential.userName;
                    var password = CryptoUtil.DecryptStringAES(credential.password);
                    var tuple = SSHUtil.ExecuteCommandInLinuxMachine(host, userName, password);
                    if (tuple.Item1?.Length > 0 ||
                        tuple.Item2?.Length > 0 || tuple.Item3?.Length > 0)
                    {
                        mDetail = new MachineDetail();
                        mDetail.CredentialType = "SSH";
                        mDetail.OSName = tuple.Item3;
                        mDetail.Architecture = tuple.Item2;
                        mDetail.Platform = tuple.Item1;
                        mDetail.UserName = userName;
                        mDetail.Password = password;
                        break;
                    }
                }
                catch
                {
                }
            }
            return mDetail;
        }
    }
}
