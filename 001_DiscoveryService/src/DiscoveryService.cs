/*
 * Runs a poller that keeps asking a server for commands and carries them out. A one-minute timer
 * raises a static refresh flag every RefreshCycle ticks, and the Discover loop polls that flag,
 * fetches RefreshData, marks each command received, then dispatches it by work type, network type
 * and credential type to upgrade, log upload, patch sync, agent install, wake-on-LAN, SCCM, cloud,
 * Chrome OS, credential-less, SNMP, VMware, Nutanix or batched external-process discovery. Results
 * go to the server through RestService; rejected uploads are stored through Shared.dbManager, and
 * SentPendingDataToServer, a separate endless loop, resends them. Command progress is also written
 * to a local command state so CheckIfAnyPendingCommandExistFromPreviousRun can terminate a command
 * left in progress. The constructor must run first, because it builds the Configuration passed to
 * nearly every server call and starts the timer.
 */
using DiscoveryService.Agent;
using DiscoveryService.DTO;
using DiscoveryService.Extensions;
using DiscoveryService.Operations;
using DiscoveryService.Services;
using DiscoveryService.Utils;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renci.SshNet;
using Renci.SshNet.Common;
using System.Diagnostics;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Text;

namespace DiscoveryService
{
    /// <summary>
    /// Holds the poller's state; the static flags refreshCallRequired and wsReconnect connect the
    /// timer thread that sets them to the Discover loop that clears them.
    /// </summary>
    internal class DiscoveryService
    {
        /// <summary>
        /// Configuration source from the constructor; read here for ResetFactor, RDPProxy, ServerIp
        /// and port.
        /// </summary>
        private IConfiguration _configuration = null!;
        /// <summary>
        /// Static list of six discovery type names shared by all instances;
        /// PrepareAndExecuteDiscoveryProcess walks a list of this shape in order and builds
        /// contexts for every type that has credentials.
        /// </summary>
        internal static List<string> discoveryTypeList = new List<string> { "wmi", "ssh", "vmware", "nutanix", "aws", "azure" };
        /// <summary>
        /// Replaced on each AcquireConfigurationFromServer call; its refreshCycle sets the pause in
        /// SentPendingDataToServer and is the value ExecuteUpdateConfigCommand copies into
        /// Shared.pConfig.
        /// </summary>
        private PollerConfigData pollerConfig = null!;
        private RestService restService;
        /// <summary>
        /// Built once by InitializeConfigurations and also published as Shared.Configuration;
        /// passed to most RestService calls, and PollerID and StartupCall are changed on it later
        /// by this class.
        /// </summary>
        private Configuration config = null!;
        private PatchStoreService patchStoreService = null!;
        /// <summary>
        /// Number of refreshes between ResetVersionDetails calls. The default 5 is overwritten in
        /// the constructor from ResetFactor, and a missing setting converts to 0, which makes every
        /// refresh trigger a reset because reset_count is at least 1 after its increment.
        /// </summary>
        private int RESET_VERSION_DETAILS = 5;
        private TwoWayCommunication _twoway = null!;
        /// <summary>
        /// Starts true so the first pass of the Discover loop refreshes at once instead of waiting
        /// a full RefreshCycle; set by the timer handler and cleared by Discover.
        /// </summary>
        public static bool refreshCallRequired = true;
        /// <summary>
        /// Starts true so the first loop pass starts the two-way channel; the timer sets it again
        /// whenever _twoway.ReConnectRequired() returns true.
        /// </summary>
        public static bool wsReconnect = true;
        /// <summary>
        /// Created only by StartMinuteTimer and only when RefreshCycle is positive;
        /// StopRefreshTimer expects it to exist.
        /// </summary>
        private System.Timers.Timer tmrMinute = null!;
        /// <summary>
        /// Counts one-minute ticks since the last refresh request; reset to 0 each time it reaches
        /// RefreshCycle.
        /// </summary>
        private int minuteCount = 0;
        /// <summary>
        /// Set by CompleteUpgrade when a backed-up config.ini was restored; Discover then calls
        /// SelfRestart before anything else.
        /// </summary>
        private bool restart_required = false;

        /// <summary>
        /// Builds the services, loads the poller Configuration and starts the timer. Any exception
        /// goes to error.log in the working directory rather than the logger, because the logger is
        /// created inside InitializeConfigurations and may not exist when an early step throws; the
        /// steps after the failing one are skipped, including the timer.
        /// </summary>
        public DiscoveryService(IConfiguration configuration)
        {
            try
            {
                _configuration = configuration;
                restService = new RestService();
                pollerConfig = new PollerConfigData();
                patchStoreService = new PatchStoreService(Shared.Logger, restService);
                _twoway = new TwoWayCommunication();
                // Sets up the logger and config; it has to run before any RestService call that
                // receives config and before StartMinuteTimer logs.
                InitializeConfigurations();
                // Reads ResetFactor; a non-numeric value throws FormatException, which reaches the
                // outer catch and skips the RDPProxy read and StartMinuteTimer.
                RESET_VERSION_DETAILS = Convert.ToInt32(_configuration["ResetFactor"]);
                // RDPProxy is optional: a failed bind is swallowed so a malformed section doesn't
                // stop the timer from starting.
                try
                {
                    Shared.RDPProxy = _configuration.GetSection("RDPProxy").Get<Dictionary<string, object>>();
                }
                catch (Exception)
                {

                }
                // Started last; the tick handler reads Shared.pConfig.RefreshCycle on every tick.
                StartMinuteTimer();
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(Shared.CurrentWorkingDirectory, "error.log"),
                  $"Error while initializing Application. : {ex} ");
            }
        }

        /// <summary>
        /// Turns off auto-reset and stops tick events; tmrMinute must have been created by
        /// StartMinuteTimer first.
        /// </summary>
        private void StopRefreshTimer()
        {
            tmrMinute.AutoReset = false;
            tmrMinute.Enabled = false;
            tmrMinute.Stop();
        }

        /// <summary>
        /// Creates a fresh 60-second auto-reset timer only when RefreshCycle is positive. With 0 or
        /// less no timer exists, and no code in this class sets refreshCallRequired again after its
        /// initial true, so Discover refreshes once and then only handles reconnects.
        /// </summary>
        public void StartMinuteTimer()
        {
            if (Shared.pConfig.RefreshCycle > 0)
            {
                tmrMinute = new System.Timers.Timer(60000); //For 1 minute
                // Removing the handler before adding it keeps exactly one subscription; on a newly
                // created Timer the removal has nothing to remove.
                tmrMinute.Elapsed -= new System.Timers.ElapsedEventHandler(tmrRefresh_Elapsed);
                tmrMinute.Elapsed += new System.Timers.ElapsedEventHandler(tmrRefresh_Elapsed);
                tmrMinute.AutoReset = true;
                tmrMinute.Enabled = true;
                tmrMinute.Start();
                Shared.Logger.Info($" ===== Refresh Timer started for {Shared.pConfig.RefreshCycle} minutes ===== ");
            }
            else
            {
                Shared.Logger.Info($" ===== Refresh Timer Disabled. ===== ");
            }
        }

        /// <summary>
        /// Raised once a minute on a thread-pool thread. Example with RefreshCycle 5: ticks 1 to 4
        /// only increment minuteCount, tick 5 sets refreshCallRequired and resets the count, so a
        /// refresh is requested every five minutes. RefreshCycle is read on every tick, so a value
        /// changed by ExecuteUpdateConfigCommand applies from the next tick.
        /// </summary>
        private void tmrRefresh_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            minuteCount++;
            if (minuteCount >= Shared.pConfig.RefreshCycle)
            {
                refreshCallRequired = true;
                minuteCount = 0;
            }
            // Reconnect is checked on every tick, independently of the refresh count.
            if (_twoway.ReConnectRequired())
            {
                wsReconnect = true;
            }
        }

        /// <summary>
        /// Endless resend loop for discovery rows stored after a rejected upload; it never returns,
        /// so it needs its own thread. It waits 30 seconds first, then on each pass with a
        /// non-empty Shared.Token uploads every pending row and sleeps before the next pass.
        /// </summary>
        internal void SentPendingDataToServer()
        {
            Thread.Sleep(TimeSpan.FromSeconds(30));
            // Pause in minutes between passes; stays 5 until a pass with a token recomputes it
            // from refreshCycle.
            int sleepBetween = 5;
            for (; ; )
            {
                // Without a token nothing is sent and the loop just sleeps with the previous
                // interval.
                if (!string.IsNullOrEmpty(Shared.Token))
                {
                    try
                    {
                        // Rows come from the discovery table that Discover fills when a CMDB
                        // upload or a stop-time final payload is rejected.
                        List<DiscoveryInfo> discoveryInfos = Shared.dbManager.GetPendingDiscoveryInfosToSend();
                        Shared.Logger.Debug($"Pending Data Count : {discoveryInfos.Count}");
                        foreach (var discoveryInfo in discoveryInfos)
                        {
                            Shared.Logger.Debug($"Uploading Discover Data with Id : {discoveryInfo.id}");
                            // Each stored row is read back as DiscoveredDataToSend and resent
                            // through the compressed endpoint.
                            var data = JsonConvert.DeserializeObject<DiscoveredDataToSend>(discoveryInfo.jsondata);
                            if (restService.DiscoverDataCompressed(data!))
                            {
                                // The row is updated with status 1 only after the server accepts
                                // it; rejected rows are left unchanged for a later pass.
                                Shared.dbManager.UpdateDiscoveryInfo(discoveryInfo.id, 1);
                                // Only a row that carries the final call closes the command, both
                                // on the server and in the local command state.
                                if (data!.finalCall)
                                {
                                    restService.UpdateCommandStatus(config, discoveryInfo.commandid, "success");
                                    DiscoveryCommonOperations.WriteCommandState(discoveryInfo.commandid, DiscoveryCommonOperations.CommandState.Completed.ToString(), 0, "test");
                                    Shared.Logger.Info("Data Successfully uploaded to Server and command status updated..");
                                }
                                Shared.Logger.Debug("Data Successfully uploaded to Server.");
                            }
                            else
                            {
                                Shared.Logger.Debug($"Data with id : {discoveryInfo.id} and command Id : {discoveryInfo.commandid} not uploaded to server. Application will try after some time to upload same.");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Shared.Logger.Error($"Error while Sending Pending Data to Server periodically.", ex);
                    }
                    // Example: refreshCycle 5 gives a 4-minute pause, so resends run slightly more
                    // often than refreshes; refreshCycle 1 or less gives 1 minute.
                    sleepBetween = pollerConfig.refreshCycle <= 1 ? 1 : pollerConfig.refreshCycle - 1;
                }

                Thread.Sleep(TimeSpan.FromMinutes(sleepBetween));
            }
        }

        /// <summary>
        /// Main command loop. It is async void, so callers can't await or observe it, and all
        /// errors end in the outer catch. After finishing any upgrade and fetching config once, it
        /// loops forever with a 10 ms sleep, acting only when the timer has set refreshCallRequired
        /// or wsReconnect. If AcquireConfigurationFromServer returns false it logs and returns
        /// without entering the loop.
        /// </summary>
        internal async void Discover()
        {
            try
            {
                try
                {
                    // CompleteUpgrade runs first so a restored config.ini is in place before the
                    // restart; a failed restart is logged and discovery continues in this process.
                    CompleteUpgrade();
                    if (restart_required)
                    {
                        SelfRestart();
                    }
                }
                catch (Exception ex)
                {
                    Shared.Logger.Error($"SelfRestart Error : {ex.Message}");
                }
                // Returns false only for a negative refreshCycle, because 0 is turned into 5.
                if (AcquireConfigurationFromServer())
                {
                    // Terminates a command left in progress by a previous run before new commands
                    // are fetched.
                    CheckIfAnyPendingCommandExistFromPreviousRun();
                    Shared.Logger.Debug($"Current Batch Count : {BatchConfig.BATCH_SIZE}");
                    // Counts refreshes toward RESET_VERSION_DETAILS; with a factor of 5 the fifth,
                    // tenth and later multiples call ResetVersionDetails before fetching commands.
                    int reset_count = 0;

                    while (true)
                    {
                        if (refreshCallRequired)
                        {
                            // Cleared before the refresh work, so a tick during a long command run
                            // queues the next refresh instead of being lost; several ticks in that
                            // time collapse into one refresh.
                            refreshCallRequired = false;
                            reset_count++;
                            if (reset_count >= RESET_VERSION_DETAILS)
                            {
                                reset_count = 0;
                                ResetVersionDetails();
                            }
                            // RefreshData carries the poller ID, the command list and the states
                            // of earlier commands.
                            RefreshData refreshData = GetRefreshCycleData(config);

                            // only timeout command marked as terminated as in progress command 
                            // received after poller timeout should not be terminated
                            if (refreshData.commandIdsState != null && refreshData.commandIdsState.Count > 0)
                            {
                                // Each command reported as in_progress is marked failed on the
                                // server; errors are logged per command so one failure doesn't
                                // skip the others.
                                foreach (var commandId in refreshData.commandIdsState.Keys)
                                {
                                    try
                                    {
                                        if (refreshData.commandIdsState[commandId] == "in_progress")
                                        {
                                            restService.UpdateCommandStatus(config, Convert.ToInt32(commandId), "failed");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Shared.Logger.Error("Error While resolving command id state.", ex);
                                    }
                                }
                            }

                            // With a known poller and no commands, a refresh only syncs the poller
                            // ID, advances stored wake-on-LAN rows and reports finished upgrades.
                            // The continue skips the reconnect check for this pass; the next pass,
                            // with refreshCallRequired now false, reaches it.
                            if (refreshData.pollerId > 0 && (refreshData.commandList == null || refreshData.commandList.Count == 0))
                            {
                                UpdatePollerConfigFromRefreshData(refreshData);
                                WOLCommandExecuter();
                                CompletePollerCommandStatus();
                                continue;
                            }

                            // A pollerId of 0 or less skips command processing and falls through
                            // to the reconnect check.
                            if (refreshData.pollerId > 0)
                            {
                                Shared.PollerId = refreshData.pollerId;

                                Shared.Logger.Info($"{refreshData.commandList?.Count} Commands found for processing.");

                                // The poller ID is synced before commands run because the payloads
                                // built below read Shared.PollerId.
                                UpdatePollerConfigFromRefreshData(refreshData);

                                CompletePollerCommandStatus();

                                // Every command is acknowledged as received before any of them
                                // runs; failures to acknowledge are ignored.
                                foreach (var result in refreshData.commandList!)
                                {
                                    try
                                    {
                                        int id = result.id;
                                        restService.UpdateCommandStatus(config, id, CommandState.received.ToString());
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }

                                // Commands run one after another in server order. The locals are
                                // declared outside the try so the catch can still report networkId
                                // and uuid and count lstOfIpsinRange.
                                foreach (var item in refreshData.commandList!)
                                {
                                    int commandId = item.id;
                                    int? networkId = 0;
                                    string uuid = "";
                                    List<string> batchedList = new List<string>(), lstOfIpsinRange = new List<string>();
                                    List<string> ciList = new List<string>();
                                    DiscoverySummary discoverySummary = new DiscoverySummary();

                                    try
                                    {
                                        Dictionary<string, string> dicMapIpOs = new Dictionary<string, string>();
                                        Dictionary<string, SSHResultData> dicSSHResultData = new Dictionary<string, SSHResultData>();

                                        Shared.Logger.Info($"starting process for Command : {item.id}");

                                        // update_config and upload_log are handled before the
                                        // target is resolved, so they never get an in_progress
                                        // status or a local command state entry.
                                        if (item.workType == DiscoveryCommonOperations.WorkType.update_config.ToString())
                                        {
                                            //# updating local config and status.
                                            ExecuteUpdateConfigCommand(commandId);
                                            continue;
                                        }

                                        if (item.workType == DiscoveryCommonOperations.WorkType.upload_log.ToString())
                                        {
                                            //# upload log file to server.
                                            Shared.Logger.Info("Upload log command received.");
                                            LogUploadService.Execute(config, restService, commandId);
                                            continue;
                                        }

                                        // The resolved target supplies network, credentials, DNS
                                        // settings and scan purpose for all later steps.
                                        ResolveCommandTarget commandTarget = restService.ResolveCommandTarget(commandId);
                                        Shared.Logger.Debug($"Command State : {commandTarget.state}");
                                        // Upgrade commands run even when the target is cancelled,
                                        // since this check comes before the cancel check.
                                        if (item.workType == DiscoveryCommonOperations.WorkType.upgrade_poller.ToString())
                                        {
                                            AutoUpgradeStatus status = new AutoUpgradeStatus()
                                            {
                                                currentVersion = config.PollerVersion,
                                                commandID = commandId,
                                                worktype = item.workType,
                                                status = CommandState.received.ToString()
                                            };
                                            // The status carries the running version;
                                            // CompletePollerCommandStatus later compares a status
                                            // file's buildVersion with config.PollerVersion to
                                            // report the outcome.
                                            new AutoUpgradeService().Execute(config, status);
                                            continue;
                                        }

                                        // A cancelled command is skipped with no status update.
                                        if (commandTarget.state == "cancelled")
                                        {
                                            // Stop executing command if command state is cancelled.
                                            Shared.Logger.Info($"Command target state is cancelled.. stopping command.");
                                            continue;
                                        }

                                        // Compared case-insensitively, unlike the other work
                                        // types.
                                        if (item.workType.ToLower() == DiscoveryCommonOperations.WorkType.poller_patch_data_sync.ToString().ToLower())
                                        {
                                            // Process for Patch Data Sync
                                            patchStoreService.Execute(commandTarget!);
                                            continue;
                                        }

                                        // From here on the command is marked in_progress both on
                                        // the server and in the local command state, which
                                        // CheckIfAnyPendingCommandExistFromPreviousRun reads after
                                        // a restart or a failed send.
                                        networkId = commandTarget.networkId;
                                        uuid = commandTarget.uuid;
                                        restService.UpdateCommandStatus(config, commandId, "in_progress");
                                        DiscoveryCommonOperations.WriteCommandState(commandId, "In Progress", networkId, uuid);

                                        Shared.Logger.Info($"Command type : {commandTarget.type}");

                                        // DNS servers from the target are applied before any
                                        // branch runs; UpdateAndResetDNSConfig at the end of the
                                        // batch path removes them, and branches that continue
                                        // earlier don't reach that call.
                                        UpdateAndSetDNSConfig(commandTarget);

                                        // Agent installation targets don't scan a network; the
                                        // command is written as Completed locally and the loop
                                        // moves on with no status update here.
                                        if (commandTarget.type == "RemoteNetworkAgentCommandTarget")
                                        {
                                            var agentInstallationService = new AgentInstallationService(config, restService, commandTarget, Shared.pConfig);
                                            agentInstallationService.HandleAgentInstallationRequest();
                                            DiscoveryCommonOperations.WriteCommandState(commandId, CommandState.Completed.ToString(), networkId, uuid);
                                            continue;
                                        }

                                        if (commandTarget.type == "WakeUpNowCommandTarget")
                                        {
                                            // Stored wake-on-LAN rows are advanced later by
                                            // WOLCommandExecuter on refreshes without commands.
                                            var wolService = new WOLService(config, restService, commandTarget);

                                            wolService.SaveCommand();
                                            wolService.HandleWOLRequest();
                                            DiscoveryCommonOperations.WriteCommandState(commandId, CommandState.Completed.ToString(), networkId, uuid);
                                            continue;
                                        }

                                        // The null-conditionals here only protect the log lines;
                                        // the comparison below reads network directly, so a target
                                        // without a network ends in the catch.
                                        Shared.Logger.Info("network range type : " + commandTarget?.network?.ipRangeType);
                                        Shared.Logger.Info("Network type : " + commandTarget?.network?.networkType);

                                        // SCCM networks don't use an IP list.
                                        if (commandTarget.network.networkType == DiscoveryCommonOperations.NetworkType.sccm_network.ToString())
                                        {

                                            Shared.Logger.Info("Starting SCCM Discovery.");
                                            var sccmDiscovery = new SCCMDiscovery();
                                            sccmDiscovery.Discover(commandTarget, restService, config, commandId, item.workType);
                                            DiscoveryCommonOperations.WriteCommandState(commandId, CommandState.Completed.ToString(), networkId, uuid);
                                            Shared.Logger.Info("SCCM Discovery Completed.");
                                            continue;
                                        }

                                        // The address list comes from NetworkScanner, not from
                                        // GetListOfMachinesToScan in this class.
                                        lstOfIpsinRange = NetworkScanner.CollectIpDataToScan(commandTarget);
                                        Shared.Logger.Debug($"Total Numbers of Machines to Scan : {lstOfIpsinRange?.Count}");

                                        // Cloud and Chrome OS networks may have no addresses; for
                                        // other networks a null or empty list sends an empty final
                                        // payload so the server can close the command. If that
                                        // send is rejected, the in_progress entry written above is
                                        // found by CheckIfAnyPendingCommandExistFromPreviousRun,
                                        // which terminates the command and marks it failed.
                                        if (!AllowScanWithoutIPList(commandTarget) && (lstOfIpsinRange == null || lstOfIpsinRange?.Count == 0))
                                        {
                                            Shared.Logger.Info($"There is no machine found to scan.");

                                            DiscoveredDataToSend discoveredDataToSend = new DiscoveredDataToSend();
                                            discoveredDataToSend.finalCall = true;
                                            discoveredDataToSend.uuid = uuid;
                                            discoveredDataToSend.networkId = networkId;
                                            discoveredDataToSend.pollerId = Shared.PollerId;
                                            discoveredDataToSend.ciList = null;
                                            discoveredDataToSend.failedIpMap = null;

                                            if (restService.DiscoverDataCompressed(discoveredDataToSend))
                                            {
                                                restService.UpdateCommandStatus(config, item.id, "success");
                                                continue;
                                            }
                                            else
                                            {
                                                CheckIfAnyPendingCommandExistFromPreviousRun();
                                                continue;
                                            }

                                        }

                                        // Creates the scan summary with the list size as the
                                        // total; later steps update it through UpdateScanSummary.
                                        DiscoveryCommonOperations.PrepareAndInsertSummary(commandTarget, out discoverySummary, lstOfIpsinRange!.Count, "Discovery");

                                        // AWS cloud: the address list is passed as both list
                                        // arguments. When credentialsList is null, Any yields
                                        // null, !null is null and ?? turns it into false, so
                                        // Completed is written only when the list exists and every
                                        // credential is aws. Both outcomes continue to the next
                                        // command.
                                        if (commandTarget!.network!.networkType! == DiscoveryCommonOperations.NetworkType.cloud_network.ToString()
                                            && commandTarget.network!.cloudType! == DiscoveryCommonOperations.CloudType.aws.ToString())
                                        {

                                            AWSCloudDiscovery awsCloudDiscovery = new AWSCloudDiscovery(restService, commandTarget, config);
                                            Shared.Logger.Debug($"AWS Cloud Discovery Called.");
                                            awsCloudDiscovery.StartDiscovery(commandId, item.workType, lstOfIpsinRange, lstOfIpsinRange, discoverySummary);
                                            Shared.Logger.Debug($"AWS Cloud Discovery Execution completed..");

                                            if (!(commandTarget.credentialsList?.Any(x => x.discoveryType != "aws")) ?? false)
                                            {
                                                DiscoveryCommonOperations.WriteCommandState(commandId, CommandState.Completed.ToString(), networkId, uuid);
                                                DiscoveryCommonOperations.UpdateScanSummary(discoverySummary, out bool isStopLocal, true);
                                                Shared.Logger.Debug($"NO any other credential exist for snmp to check. we will mark command as completed and move further.");
                                            }
                                            else
                                            {
                                                Shared.Logger.Debug($"Other Credential exist so we will check for discovery of same." +
                                                                    $" snmp Device Count : {ciList?.Count} \t Total Device Count:{lstOfIpsinRange?.Count} ");
                                            }
                                            continue;
                                        }

                                        // Same shape as AWS for azure credentials: Completed is
                                        // written only when credentialsList exists and every entry
                                        // is azure, and both outcomes continue.
                                        if (commandTarget!.network!.networkType! == DiscoveryCommonOperations.NetworkType.cloud_network.ToString()
                                            && commandTarget.network!.cloudType! == DiscoveryCommonOperations.CloudType.azure.ToString())
                                        {

                                            AzureCloudDiscovery azureCloudDiscovery = new AzureCloudDiscovery(restService, commandTarget, config);
                                            Shared.Logger.Debug($"AZURE Cloud Discovery Called.");
                                            azureCloudDiscovery.StartDiscovery(commandId, item.workType, lstOfIpsinRange, lstOfIpsinRange, discoverySummary);
                                            Shared.Logger.Debug($"AZURE Cloud Discovery Execution completed..");

                                            if (!(commandTarget.credentialsList?.Any(x => x.discoveryType != "azure")) ?? false)
                                            {
                                                DiscoveryCommonOperations.WriteCommandState(commandId, CommandState.Completed.ToString(), networkId, uuid);
                                                DiscoveryCommonOperations.UpdateScanSummary(discoverySummary, out bool isStopLocal, true);
                                                Shared.Logger.Debug($"NO any other credential exist for snmp to check. we will mark command as completed and move further.");
                                            }
                                            else
                                            {
                                                Shared.Logger.Debug($"Other Credential exist so we will check for discovery of same." +
                                                                    $" snmp Device Count : {ciList?.Count} \t Total Device Count:{lstOfIpsinRange?.Count} ");
                                            }
                                            continue;
                                        }

                                        // Chrome OS: the lambda tolerates null entries through
                                        // x?.discoveryType, but a null entry counts as a non-oauth
                                        // credential, so Completed is then not written.
                                        if (commandTarget.network.networkType == DiscoveryCommonOperations.NetworkType.chrome_os_network.ToString())
                                        {
                                            ChromeOSDiscovery chromeOSDiscovery = new ChromeOSDiscovery(restService, commandTarget, config);
                                            Shared.Logger.Debug($"Chrome OS Discovery Called.");
                                            chromeOSDiscovery.StartDiscovery(commandId, item.workType, lstOfIpsinRange, lstOfIpsinRange, discoverySummary);
                                            Shared.Logger.Debug($"Chrome OS Execution completed..");

                                            if (!(commandTarget.credentialsList?.Any(x => x?.discoveryType != "oauth")) ?? false)
                                            {
                                                DiscoveryCommonOperations.WriteCommandState(commandId, CommandState.Completed.ToString(), networkId, uuid);
                                                DiscoveryCommonOperations.UpdateScanSummary(discoverySummary, out bool isStopLocal, true);
                                                Shared.Logger.Debug($"NO any other credential exist for snmp to check. we will mark command as completed and move further.");
                                            }
                                            else
                                            {
                                                Shared.Logger.Debug($"Other Credential exist so we will check for discovery of same." +
                                                                    $" snmp Device Count : {ciList?.Count} \t Total Device Count:{lstOfIpsinRange?.Count} ");
                                            }
                                            continue;

                                        }

                                        // Remaining network types share one
                                        // DiscoveryCommonOperations instance, used for the CMDB
                                        // prerequisites now and for every batch below.
                                        DiscoveryCommonOperations dco = new DiscoveryCommonOperations(commandTarget, restService, item);
                                        dco.ProcessCMDBPreRequisite();
                                        // scan_now_asset skips the IP-data and ping steps and goes
                                        // straight to credential scans.
                                        if (commandTarget.scanPurpose != DiscoveryCommonOperations.ScanPurpose.scan_now_asset.ToString())
                                        {
                                            // IP data is sent only when no nutanix credential
                                            // exists; a null credentialsList also skips it,
                                            // because ?? false then decides.
                                            if (!(commandTarget.credentialsList?.Any(x => x.discoveryType == DiscoveryCommonOperations.DiscoveryType.nutanix.ToString())) ?? false)
                                            {
                                                var ipData = GetIpDataToSend(commandTarget, lstOfIpsinRange!);
                                                restService.InsertIPData(ipData);
                                            }

                                            // Credential-less networks, compared
                                            // case-insensitively, send IP data and ping results,
                                            // then hand the whole list to the nmap scan and
                                            // continue, never reaching the SNMP, VMware, Nutanix
                                            // or batch steps.
                                            if (commandTarget.network.authPreference != null && commandTarget.network.authPreference.ToUpper() == "CREDENTIAL_LESS")
                                            {
                                                var ipData = GetIpDataToSend(commandTarget, lstOfIpsinRange!);
                                                restService.InsertIPData(ipData);
                                                //pinable asset discovery
                                                Shared.Logger.Debug($"getting pingable data.");
                                                var pingableAsset = GetPingableAssetDataToSend(commandTarget, lstOfIpsinRange!);
                                                Shared.Logger.Debug($"Pingable Data fetched.");
                                                restService.DiscoverDataCompressed(pingableAsset);

                                                //starting nmap discovery..
                                                NmapDiscovery nmapDiscovery = new NmapDiscovery(restService, commandTarget, config);
                                                nmapDiscovery.StartDiscovery(commandId, item.workType, lstOfIpsinRange, lstOfIpsinRange, discoverySummary);
                                                continue;
                                            }
                                            // The ping result is sent first with finalCall false,
                                            // before any credential scan.
                                            Shared.Logger.Debug($"getting pingable data.");
                                            var pingableAssetInput = GetPingableAssetDataToSend(commandTarget, lstOfIpsinRange!);
                                            Shared.Logger.Debug($"Pingable Data fetched.");
                                            restService.DiscoverDataCompressed(pingableAssetInput);
                                            // Ping-only scans resend the same payload with
                                            // finalCall true to close the command. Example: 10
                                            // nodes with 4 answering pings give DiscoveredAssets 4
                                            // and NotDiscoveredAssets 6, and Status Completed
                                            // because finalCall was just set.
                                            if (commandTarget.scanPurpose == "ping_available_asset" || item.workType == "ping_available_asset")
                                            {
                                                pingableAssetInput.finalCall = true;
                                                restService.DiscoverDataCompressed(pingableAssetInput);
                                                Shared.Logger.Info($"as command type is Pingable Asset only so marking this command complete here. and continue execution for next command.");
                                                restService.UpdateCommandStatus(config, commandId, CommandState.success.ToString());
                                                DiscoveryCommonOperations.WriteCommandState(commandId, CommandState.Completed.ToString(), networkId, uuid);
                                                discoverySummary.DiscoveredAssets = pingableAssetInput.ciList!.Count();
                                                discoverySummary.NotDiscoveredAssets = pingableAssetInput.nodesToBeScanned!.Count() - pingableAssetInput.ciList!.Count();
                                                discoverySummary.Status = pingableAssetInput.finalCall ? DiscoveryCommonOperations.CommandState.Completed.ToString() : "In Progress";
                                                DiscoveryCommonOperations.UpdateScanSummary(discoverySummary, out bool local_stop, true);
                                                Shared.Logger.Debug($"Data with CommandId : {commandId} Successfully uploaded to Server.");
                                                continue;
                                            }
                                            else
                                            {
                                                // For other purposes the ping result also goes to
                                                // the CMDB endpoint, again only when no nutanix
                                                // credential exists.
                                                if (!(commandTarget.credentialsList?.Any(x => x.discoveryType == DiscoveryCommonOperations.DiscoveryType.nutanix.ToString())) ?? false)
                                                {
                                                    restService.DiscoverDataCMDB(pingableAssetInput);
                                                }
                                            }
                                        }
                                        // SNMP runs first among credential scans. ciList is passed
                                        // in, and any addresses it holds afterwards are removed
                                        // from every batch below. When every credential is snmp or
                                        // snmp_v3 the command finishes here.
                                        if (commandTarget.credentialsList?.Any(x => x.discoveryType == DiscoveryCommonOperations.DiscoveryType.snmp.ToString() || x.discoveryType == DiscoveryCommonOperations.DiscoveryType.snmp_v3.ToString()) ?? false)
                                        {
                                            SNMPDiscovery snmpDiscovery = new SNMPDiscovery(restService, commandTarget, config);
                                            Shared.Logger.Debug($"Updated SNMP Discovery Called.");
                                            snmpDiscovery.DiscoverUpdatedRefactored(commandId, item.workType, ciList, lstOfIpsinRange, discoverySummary);
                                            Shared.Logger.Debug($"Updated SNMP Discovery Execution completed..");
                                            if (!(commandTarget.credentialsList!.Any(x => x.discoveryType != "snmp" && x.discoveryType != "snmp_v3")))
                                            {
                                                DiscoveryCommonOperations.WriteCommandState(commandId, CommandState.Completed.ToString(), networkId, uuid);
                                                DiscoveryCommonOperations.UpdateScanSummary(discoverySummary, out bool isStopLocal, true);
                                                Shared.Logger.Debug($"NO any other credential exist for snmp to check. we will mark command as completed and move further.");
                                                continue;
                                            }
                                            else
                                            {
                                                Shared.Logger.Debug($"Other Credential exist so we will check for discovery of same." +
                                                                    $" snmp Device Count : {ciList?.Count} \t Total Device Count:{lstOfIpsinRange?.Count} ");
                                            }
                                        }

                                        // Same pattern for vmware: the command finishes here only
                                        // when vmware is the only credential type; otherwise
                                        // scanning goes on with the next types.
                                        if (commandTarget.credentialsList?.Any(x => x.discoveryType == DiscoveryCommonOperations.DiscoveryType.vmware.ToString()) ?? false)
                                        {
                                            VMWareDiscovery vmWareDiscovery = new VMWareDiscovery(restService, commandTarget, config);
                                            Shared.Logger.Debug($"Updated VMWARE Discovery Called.");
                                            vmWareDiscovery.DiscoverUpdatedRefactored(commandId, item.workType, lstOfIpsinRange, lstOfIpsinRange, discoverySummary);
                                            Shared.Logger.Debug($"Updated VMWARE Discovery Execution completed..");
                                            if (!(commandTarget.credentialsList!.Any(x => x.discoveryType != "vmware")))
                                            {
                                                DiscoveryCommonOperations.WriteCommandState(commandId, CommandState.Completed.ToString(), networkId, uuid);
                                                DiscoveryCommonOperations.UpdateScanSummary(discoverySummary, out bool isStopLocal, true);
                                                Shared.Logger.Debug($"NO any other credential exist for snmp to check. we will mark command as completed and move further.");
                                                continue;
                                            }
                                            else
                                            {
                                                Shared.Logger.Debug($"Other Credential exist so we will check for discovery of same." +
                                                                    $" snmp Device Count : {ciList?.Count} \t Total Device Count:{lstOfIpsinRange?.Count} ");
                                            }
                                        }

                                        // Same pattern for nutanix: finishes here only when
                                        // nutanix is the only credential type.
                                        if (commandTarget.credentialsList?.Any(x => x.discoveryType == DiscoveryCommonOperations.DiscoveryType.nutanix.ToString()) ?? false)
                                        {
                                            NutanixDiscovery nutanixDiscovery = new NutanixDiscovery(restService, commandTarget, config);
                                            Shared.Logger.Debug($"Nutanix Discovery Called.");
                                            nutanixDiscovery.DiscoverUpdatedRefactored(commandId, item.workType, lstOfIpsinRange, lstOfIpsinRange, discoverySummary);
                                            Shared.Logger.Debug($"Nutanix Discovery Execution completed..");
                                            if (!(commandTarget.credentialsList!.Any(x => x.discoveryType != DiscoveryCommonOperations.DiscoveryType.nutanix.ToString())))
                                            {
                                                DiscoveryCommonOperations.WriteCommandState(commandId, CommandState.Completed.ToString(), networkId, uuid);
                                                DiscoveryCommonOperations.UpdateScanSummary(discoverySummary, out bool isStopLocal, true);
                                                Shared.Logger.Debug($"NO any other credential exist for snmp to check. we will mark command as completed and move further.");
                                                continue;
                                            }
                                            else
                                            {
                                                Shared.Logger.Debug($"Other Credential exist so we will check for discovery of same." +
                                                                    $" snmp Device Count : {ciList?.Count} \t Total Device Count:{lstOfIpsinRange?.Count} ");
                                            }
                                        }

                                        // Example with 250 addresses and a batch size of 100:
                                        // batches start at 0, 100 and 200, cursor becomes 100, 200
                                        // and 300, and only the third reaches at least 250, so
                                        // only it is built with finalCall true. That is why cursor
                                        // is advanced before GetInitialObjectOfDiscoveredData.
                                        int batchSize = BatchConfig.BATCH_SIZE;
                                        int cursor = 0;
                                        Shared.Logger.Debug($"Total Machines To Scan : {lstOfIpsinRange?.Count}");
                                        int discoveryCountSent = 0, discoveryCountFailed = 0;
                                        // With a null list the lifted comparison is false and no
                                        // batch runs; otherwise only a stop flag ends the loop
                                        // early.
                                        while (cursor < lstOfIpsinRange?.Count)
                                        {
                                            //getting batch ips.
                                            batchedList = lstOfIpsinRange.Skip(cursor).Take(batchSize).ToList();
                                            Shared.Logger.Debug($"Total Machines to Scan in Current Batch : {batchedList?.Count}");

                                            //Exclude Snmp Machines.. 
                                            batchedList = batchedList!.Except(ciList).ToList();

                                            cursor += batchSize;

                                            //discover now.
                                            List<string> result = dco.PrepareAndExecuteDiscoveryProcessRefactored(batchedList!, true);
                                            Shared.Logger.Debug($"Discovered Data count : {result?.Count}");
                                            Shared.Logger.Debug($"Current Cursor Positon count : {cursor}");
                                            //send progress response first step..
                                            DiscoveredDataToSend discoverDataToSend = GetInitialObjectOfDiscoveredData(commandTarget, lstOfIpsinRange!, cursor);

                                            // Progress is fetched once per batch, before that
                                            // batch's results are uploaded; the stop flag it
                                            // yields is acted on while those results are sent.
                                            var progress = restService.GetDiscoveryProgress(Shared.PollerId);
                                            //update ui data
                                            UpdateAssetDetailsForUI(progress, discoverySummary, out bool stop, discoverDataToSend.finalCall);

                                            foreach (var r in result!)
                                            {
                                                var json = r.GetJsonFromEncodedString();
                                                Shared.Logger.Debug($"JSON : {json}");

                                                JObject resultData = JObject.Parse(json);

                                                // Every result gets networkScanData with networkId,
                                                // lowercased scanPurpose, uuid, addAssetInCmdb
                                                // (false when null), origin poller and finalCall
                                                // false; closing the command is left to the separate
                                                // final call after the loop.
                                                Dictionary<string, object> networkScanData = new Dictionary<string, object>();
                                                networkScanData["networkId"] = commandTarget.networkId;
                                                networkScanData["scanPurpose"] = commandTarget.scanPurpose.ToLower();
                                                networkScanData["uuid"] = commandTarget.uuid;
                                                networkScanData["finalCall"] = false;
                                                networkScanData["addAssetInCmdb"] = commandTarget.addAssetInCmdb ?? false;
                                                networkScanData["origin"] = "poller";
                                                resultData["networkScanData"] = JObject.FromObject(networkScanData);

                                                // Service-discovery results are sent without
                                                // checking the return value, so they are neither
                                                // counted nor stored for resend.
                                                if (commandTarget.scanPurpose == DiscoveryCommonOperations.ScanPurpose.service_discovery.ToString())
                                                {
                                                    restService.ServiceDiscoverData(resultData);
                                                }
                                                else
                                                {
                                                    // A rejected CMDB upload is counted as failed and
                                                    // stored in the discovery table for
                                                    // SentPendingDataToServer.
                                                    var uploaded = restService.DiscoverDataCMDB(resultData);
                                                    if (uploaded)
                                                    {
                                                        discoveryCountSent++;
                                                        // In the last batch each accepted result marks the
                                                        // command success, so the same status can be sent
                                                        // several times.
                                                        if (discoverDataToSend.finalCall)
                                                        {
                                                            restService.UpdateCommandStatus(config, commandId, CommandState.success.ToString());
                                                            DiscoveryCommonOperations.WriteCommandState(commandId, CommandState.Completed.ToString(), networkId, uuid);
                                                            Shared.Logger.Debug($"Data with CommandId : {commandId} Successfully uploaded to Server.");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        discoveryCountFailed++;
                                                        Shared.Logger.Info($"discover data request failed. adding command data to db.");
                                                        DiscoveryInfo discoveryInfo = new DiscoveryInfo();
                                                        discoveryInfo.jsondata = JsonConvert.SerializeObject(resultData);
                                                        discoveryInfo.commandid = commandId;
                                                        discoveryInfo.networkid = commandTarget.networkId;
                                                        discoveryInfo.uuid = commandTarget.uuid;
                                                        discoveryInfo.scanpurpose = commandTarget.scanPurpose;
                                                        discoveryInfo.addassetincmdb = commandTarget.addAssetInCmdb == true ? 1 : 0;
                                                        Shared.dbManager.InsertIntoDiscoveryTable(discoveryInfo);
                                                        Shared.Logger.Info($"command output data added to db. Command data will send to server in some time.");
                                                    }
                                                }

                                                // stop if stop notified.
                                                if (stop)
                                                {
                                                    Shared.Logger.Debug($"Stop Request Received hence stopping Discovery process.");
                                                    // Forced final, as the other scans do, so the server can close the command;
                                                    // a rejected one is stored for the later send.
                                                    discoverDataToSend.ciList = new List<object>();
                                                    discoverDataToSend.finalCall = true;
                                                    //if one batch have both discovered and non discovered both.. last batch command will decide state of command
                                                    //instead of last call command. this will mark last batch failed command id completed.
                                                    bool out_status = restService.DiscoverDataCompressed(discoverDataToSend);
                                                    // finalCall was set just above, so this outcome
                                                    // depends only on out_status.
                                                    if (discoverDataToSend.finalCall && out_status)
                                                    {
                                                        restService.UpdateCommandStatus(config, commandId, CommandState.success.ToString());
                                                        DiscoveryCommonOperations.WriteCommandState(commandId, CommandState.Completed.ToString(), networkId, uuid);
                                                        Shared.Logger.Debug($"Data with CommandId : {commandId} Successfully uploaded to Server.");
                                                    }
                                                    else
                                                    {
                                                        // A rejected stop-time final payload is stored as a
                                                        // discovery row; SentPendingDataToServer resends it
                                                        // and, since it has finalCall set, closes the
                                                        // command once it is accepted.
                                                        Shared.dbManager.InsertIntoDiscoveryTable(new DiscoveryInfo { jsondata = JsonConvert.SerializeObject(discoverDataToSend), commandid = commandId,
                                                            networkid = commandTarget.networkId, uuid = commandTarget.uuid, scanpurpose = commandTarget.scanPurpose,
                                                            addassetincmdb = commandTarget.addAssetInCmdb == true ? 1 : 0 });
                                                    }
                                                    // Leaves the result loop; the check after it ends
                                                    // the batch loop too.
                                                    break;
                                                }
                                            }

                                            // A stop ends the scan, not only this batch's results.
                                            if (stop)
                                            {
                                                break;
                                            }

                                            // The final call carries only networkScanData with
                                            // finalCall true and no results. For service_discovery
                                            // nothing is sent and the command is marked success
                                            // directly; otherwise success is recorded only when
                                            // the CMDB endpoint accepts it.
                                            if (discoverDataToSend.finalCall)
                                            {
                                                Shared.Logger?.Info($"Sending final call data. ");
                                                Dictionary<string, object> jsondata = new Dictionary<string, object>();
                                                Dictionary<string, object> networkScanData = new Dictionary<string, object>();
                                                networkScanData["networkId"] = commandTarget.networkId;
                                                networkScanData["scanPurpose"] = commandTarget.scanPurpose.ToLower();
                                                networkScanData["uuid"] = commandTarget.uuid;
                                                networkScanData["finalCall"] = true;
                                                networkScanData["addAssetInCmdb"] = commandTarget.addAssetInCmdb ?? false;
                                                networkScanData["origin"] = "poller";
                                                jsondata["networkScanData"] = JObject.FromObject(networkScanData);
                                                if (commandTarget.scanPurpose == DiscoveryCommonOperations.ScanPurpose.service_discovery.ToString())
                                                {
                                                    restService.UpdateCommandStatus(config, commandId, CommandState.success.ToString());
                                                    DiscoveryCommonOperations.WriteCommandState(commandId, CommandState.Completed.ToString(), networkId, uuid);
                                                    Shared.Logger.Debug($"Data with CommandId : {commandId} Successfully uploaded to Server.");
                                                }
                                                else if (restService.DiscoverDataCMDB(jsondata))
                                                {
                                                    restService.UpdateCommandStatus(config, commandId, CommandState.success.ToString());
                                                    DiscoveryCommonOperations.WriteCommandState(commandId, CommandState.Completed.ToString(), networkId, uuid);
                                                    Shared.Logger.Debug($"Data with CommandId : {commandId} Successfully uploaded to Server.");
                                                }

                                                // Progress is read once more so the summary ends
                                                // with Completed status.
                                                var finalProgress = restService.GetDiscoveryProgress(Shared.PollerId);
                                                //update ui data
                                                UpdateAssetDetailsForUI(finalProgress, discoverySummary, out bool finalStop, discoverDataToSend.finalCall);
                                            }
                                        }

                                        // Reached only at the end of the batch path.
                                        UpdateAndResetDNSConfig(commandTarget);
                                        Shared.Logger.Info($"Process completed for Command : {item.id}");
                                    }
                                    catch (Exception ex)
                                    {
                                        // Any exception while handling a command sends an empty
                                        // final payload. If the server accepts it the command is
                                        // marked failed; otherwise the local state still shows it
                                        // in progress and
                                        // CheckIfAnyPendingCommandExistFromPreviousRun terminates
                                        // it.
                                        Shared.Logger.Error($"Error while procesing command : {item.id} Updating command status to failed. ", ex);

                                        DiscoveredDataToSend discoverDataToSend = new DiscoveredDataToSend();
                                        discoverDataToSend.pollerId = Shared.PollerId;
                                        discoverDataToSend.uuid = uuid;
                                        discoverDataToSend.networkId = networkId;
                                        discoverDataToSend.finalCall = true;
                                        discoverDataToSend.ciList = null;
                                        discoverDataToSend.failedIpMap = null;

                                        Shared.Logger.Info($"sending failed data to server.");
                                        bool retVal = restService.DiscoverDataCompressed(discoverDataToSend);
                                        Shared.Logger.Info($"failed data send to server status.  {retVal}");

                                        if (retVal)
                                        {
                                            restService.UpdateCommandStatus(config, item.id, CommandState.failed.ToString());
                                            DiscoveryCommonOperations.WriteCommandState(commandId, CommandState.Failed.ToString(),
                                                networkId, uuid);
                                        }
                                        else
                                        {
                                            CheckIfAnyPendingCommandExistFromPreviousRun();
                                        }

                                        //Update Scan Summary and call stop if user action noticed from UI.
                                        discoverySummary.NotDiscoveredAssets += lstOfIpsinRange!.Count;
                                        // The not-discovered count has just grown by the whole
                                        // list size, added to whatever the summary already held,
                                        // before the summary is reported as Failed.
                                        discoverySummary.Status = DiscoveryCommonOperations.CommandState.Failed.ToString();
                                        DiscoveryCommonOperations.UpdateScanSummary(discoverySummary, out bool stop, true);
                                    }
                                }
                            }
                        }
                        // Reconnect runs on this loop after any command processing, so a long
                        // command run delays it.
                        if (wsReconnect)
                        {
                            wsReconnect = false;
                            await _twoway.Start(config);
                        }
                        // The 10 ms sleep keeps the polling loop from spinning while both flags
                        // are false.
                        System.Threading.Thread.Sleep(10);
                    }
                }
                // Reached only when AcquireConfigurationFromServer returned false, since the loop
                // above has no exit.
                Shared.Logger.Debug("Unable to get configuration for poller.");
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error While Discovering data.", ex);
            }
        }

        /// <summary>
        /// Asks the server to reset version details for five platform and architecture pairs. The
        /// URL is built with plain http from ServerIp and port, independent of config.ServerURL; a
        /// missing key leaves an empty host or port in it.
        /// </summary>
        private void ResetVersionDetails()
        {
            string ip = _configuration["ServerIp"]!;
            string port = _configuration["port"]!;

            restService.ResetVersionDetails($"http://{ip}:{port}/api", "mac", "arm64");
            restService.ResetVersionDetails($"http://{ip}:{port}/api", "mac", "bit_64");
            restService.ResetVersionDetails($"http://{ip}:{port}/api", "unix", "bit_64");
            restService.ResetVersionDetails($"http://{ip}:{port}/api", "windows", "bit_32");
            restService.ResetVersionDetails($"http://{ip}:{port}/api", "windows", "bit_64");
        }

        /// <summary>
        /// Cloud and Chrome OS networks may legitimately have no addresses, so Discover's
        /// empty-list shortcut is bypassed for them.
        /// </summary>
        private bool AllowScanWithoutIPList(ResolveCommandTarget commandTarget)
        {
            return commandTarget.network.networkType == "cloud_network" || commandTarget.network.networkType == "chrome_os_network";
        }

        /// <summary>
        /// Copies the counts of one progress object into the summary, then UpdateScanSummary
        /// reports it and yields the stop flag. The object is picked at totalCount - 1, with a
        /// one-element list always using index 0; example: totalCount 3 and three objects selects
        /// index 2. Any failure, such as a missing key or a totalCount past the end, is logged and
        /// leaves isStopLocal false, so the scan goes on.
        /// </summary>
        private void UpdateAssetDetailsForUI(Dictionary<string, object> discoveryProgress, DiscoverySummary discoverySummary, out bool isStopLocal, bool finalCall = false)
        {
            isStopLocal = false;
            try
            {
                JArray jObjects = (JArray)(dynamic)discoveryProgress["objectList"];
                var totalCount = (int)(dynamic)discoveryProgress["totalCount"];
                if (jObjects.Count == 1)
                {
                    totalCount = 1;
                }
                JObject jObject = (JObject)jObjects[totalCount - 1];
                var discoveredCount = (int)jObject["discoveredAssets"]!;
                var notDiscovered = (int)jObject["notDiscoveredAssets"]!;

                discoverySummary.DiscoveredAssets = discoveredCount;
                discoverySummary.NotDiscoveredAssets = notDiscovered;
                discoverySummary.Status = finalCall ? DiscoveryCommonOperations.CommandState.Completed.ToString() : "In Progress";

                DiscoveryCommonOperations.UpdateScanSummary(discoverySummary, out isStopLocal, finalCall);
            }
            catch (Exception ex)
            {

                Shared.Logger?.Error("Error while updating Asset Details. " + ex.ToString());
            }
        }

        /// <summary>
        /// Fetches the Windows query set and flattens it into WMI class names and registry
        /// descriptor strings; on an error the lists stay empty.
        /// </summary>
        private (List<string>, List<string>) OldGetWMIQueryData()
        {
            List<string> wmiClasses = new List<string>();
            List<string> regClasses = new List<string>();
            try
            {
                var queryData = restService.FetchQueryByOSTypeCompressed("windows");
                wmiClasses = GetWmiClassesFromResponseData(queryData);
                regClasses = GetREGClassesFromResponseData(queryData);
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while getting Wmi Query Data. ", ex);
            }
            return (wmiClasses, regClasses);
        }

        /// <summary>
        /// Typed variant of the same fetch, keeping whole Wmi and Reg objects, the shape
        /// PrepareAndExecuteDiscoveryProcess takes.
        /// </summary>
        private (List<Wmi>, List<Reg>) GetWMIQueryData()
        {
            List<Wmi> wmiClasses = new List<Wmi>();
            List<Reg> regClasses = new List<Reg>();
            try
            {
                var queryData = restService.FetchQueryByOSTypeCompressed("windows");
                wmiClasses = GetWmiClassesFromResponseData(queryData, true);
                regClasses = GetREGClassesFromResponseData(queryData, true);
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while getting Wmi Query Data. ", ex);
            }
            return (wmiClasses, regClasses);
        }

        /// <summary>
        /// Builds the target address list from the network settings (domain networks, start-to-end
        /// ranges, comma-separated lists or a whole network) and then removes user exclusions. On
        /// an exception the list as built so far is returned.
        /// </summary>
        private List<string>? GetListOfMachinesToScan(ResolveCommandTarget commandTarget)
        {
            List<string>? lstOfIpsinRange = new List<string>();
            try
            {
                if (commandTarget.network.networkType == DiscoveryCommonOperations.NetworkType.domain_network.ToString())
                {
                    lstOfIpsinRange = DiscoveryCommonOperations.GetIpListForDomainNetworkScan(commandTarget, commandTarget.network);
                }
                else if (commandTarget.network.ipRangeType == DiscoveryCommonOperations.NetworkRange.specific_range.ToString())
                {
                    lstOfIpsinRange = NetworkUtils.GetAllIpAddress(commandTarget.network.ipRangeStart, commandTarget.network.ipRangeEnd);
                }
                else if (commandTarget.network.ipRangeType == DiscoveryCommonOperations.NetworkRange.comma_separated_ips.ToString())
                {
                    lstOfIpsinRange = new List<string>();
                    // For scan_now_asset and update_existing_asset the explicit list is used and,
                    // when it is null or empty, existingIpSet replaces it.
                    if (commandTarget.scanPurpose == DiscoveryCommonOperations.ScanPurpose.scan_now_asset.ToString() || commandTarget.scanPurpose == DiscoveryCommonOperations.ScanPurpose.update_existing_asset.ToString())
                    {
                        lstOfIpsinRange = commandTarget.network.ipList?.Select(x => Convert.ToString(x)!)?.ToList();

                        if (lstOfIpsinRange == null || lstOfIpsinRange?.Count == 0)
                        {
                            lstOfIpsinRange = commandTarget.existingIpSet;
                        }
                    }
                    else
                    {
                        // For other purposes addresses already in existingIpSet are removed, so
                        // only new addresses are scanned.
                        lstOfIpsinRange = commandTarget.network.ipList!.Select(x => x.ToString()!).ToList();
                        if (commandTarget.existingIpSet?.Count > 0)
                        {
                            lstOfIpsinRange = lstOfIpsinRange.Except(commandTarget.existingIpSet).ToList();
                        }
                    }
                }
                else if (commandTarget.network.ipRangeType == DiscoveryCommonOperations.NetworkRange.entire_network.ToString())
                {
                    try
                    {
                        // Keeps the start address's first three octets and ends at .255; example:
                        // start x.y.z.20 gives end x.y.z.255 for GetAllIpAddress. A start address
                        // without a dot makes Substring throw, which is logged here.
                        var startIP = commandTarget.network.ipRangeStart;
                        var endIP = startIP.Substring(0, startIP.LastIndexOf('.'));
                        endIP += ".255";
                        Shared.Logger.Debug($"Getting Ip List between : {startIP} - {endIP}");
                        lstOfIpsinRange = NetworkUtils.GetAllIpAddress(startIP, endIP);
                        Shared.Logger.Debug($"Entire Network Ip count : {lstOfIpsinRange?.Count}");
                    }
                    catch (Exception ex1)
                    {
                        Shared.Logger.Error($"error while getting network detail. : ", ex1);
                    }
                }
                // Exclusions apply to every range type.
                if (commandTarget.network?.excludeIpListInScan?.Count > 0)
                {
                    Shared.Logger.Debug("Excluding Machines from scan as per user input.");
                    lstOfIpsinRange = lstOfIpsinRange!.Except(commandTarget.network.excludeIpListInScan).ToList();
                    Shared.Logger.Debug("Machines Excluded from scan if any in exclude list.");
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error While Getting list of Machines.", ex);
            }
            return lstOfIpsinRange;
        }

        /// <summary>
        /// Reads the local command state; when it holds a positive command ID, sends a terminating
        /// final payload and marks the command failed on the server and locally. An empty or
        /// non-numeric ID parses to 0 and is ignored; errors are logged.
        /// </summary>
        private void CheckIfAnyPendingCommandExistFromPreviousRun()
        {
            try
            {
                Shared.Logger.Debug("Checking if any pending command exist from previous run.");
                string commandId = DiscoveryCommonOperations.ReadCommandState(out int networkId, out string uuid);
                Shared.Logger.Debug($"previous command value if any : {commandId}. NetworkId: {networkId}");

                if (!string.IsNullOrEmpty(commandId))
                {
                    int.TryParse(commandId, out var commandNum);
                    if (commandNum > 0)
                    {
                        DiscoveredDataToSend discoverDataToSend = new DiscoveredDataToSend();
                        discoverDataToSend.pollerId = Shared.PollerId;
                        discoverDataToSend.networkId = networkId;
                        discoverDataToSend.finalCall = true;
                        discoverDataToSend.uuid = uuid;
                        discoverDataToSend.nodesToBeScanned = new List<string>();

                        Shared.Logger.Info($"In Progress command found from previous run. sending failed data to server for commandId : {commandNum}");
                        // The terminate result is only logged; the failed status is set either
                        // way.
                        bool retVal = restService.TerminateDiscoverData(discoverDataToSend);
                        Shared.Logger.Info($"failed data send to server status.  {retVal}");
                        restService.UpdateCommandStatus(config, commandNum, CommandState.failed.ToString());
                        DiscoveryCommonOperations.WriteCommandState(commandNum, CommandState.Failed.ToString(), networkId, uuid);
                    }
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while checking if any pending command exist from previous run.", ex);
            }
        }

        /// <summary>
        /// Builds the per-batch envelope with empty results; finalCall is true once currentPos has
        /// reached the list size. Example: 250 addresses give true at position 300 and false at
        /// 200, and an empty list gives true at 0.
        /// </summary>
        private DiscoveredDataToSend GetInitialObjectOfDiscoveredData(ResolveCommandTarget commandTarget, List<string> lstOfIpsinRange, int currentPos)
        {
            DiscoveredDataToSend discoverDataToSend = new DiscoveredDataToSend();
            try
            {
                discoverDataToSend.networkId = commandTarget.networkId;
                discoverDataToSend.uuid = commandTarget.uuid;
                discoverDataToSend.icmpUpdate = false;
                discoverDataToSend.scanPurpose = commandTarget.scanPurpose;
                discoverDataToSend.nodesToBeScanned = lstOfIpsinRange;
                discoverDataToSend.addAssetInCmdb = commandTarget.addAssetInCmdb == true;
                discoverDataToSend.pollerId = Shared.PollerId;
                discoverDataToSend.ciList = new List<object>();
                discoverDataToSend.failedIpMap = new Dictionary<string, List<string>>();
                if (currentPos >= lstOfIpsinRange.Count)
                {
                    discoverDataToSend.finalCall = true;
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while Getting Initial Object of Discovered Data.", ex);
            }
            return discoverDataToSend;
        }

        /// <summary>
        /// Builds one context per address and per discovery type that has credentials, writes them
        /// all through Common.CreateConfigFileForGo and runs the external process once for the
        /// batch, returning its output lines. dicMapIpOs and dicSSHResultData are the maps an SSH
        /// probe such as GetSSHDetailUsingGO produces. Errors are logged and an empty list is
        /// returned.
        /// </summary>
        private List<string> PrepareAndExecuteDiscoveryProcess(ResolveCommandTarget commandTarget, List<string> batchedList, List<string> discoveryTypeList, List<Wmi> wmiClasses,
            List<Reg> regclasses, Dictionary<string, string> dicMapIpOs, Dictionary<string, SSHResultData> dicSSHResultData)
        {
            List<string> results = new List<string>();
            try
            {
                GoConfigObj goConfigObj = new GoConfigObj();
                goConfigObj.DiscoveryContexts = new List<DiscoveryContext>();
                foreach (var discoveryType in discoveryTypeList)
                {
                    // credentialsList is read without a null check, so a null list ends in the
                    // catch with no results.
                    List<CredentialsList> lstCredentials = commandTarget.credentialsList!.Where(x => x.discoveryType == discoveryType).ToList();
                    Shared.Logger.Debug($"Credential Count for Discovery Type : {discoveryType} :{lstCredentials?.Count}");

                    if (lstCredentials?.Count > 0)
                    {
                        Shared.Logger.Debug($"Machine Count [in Batch] for Discovery Type : {discoveryType} :{batchedList?.Count}");
                        foreach (string ip in batchedList!)
                        {
                            // Addresses with an OS found by the SSH probe are left to ssh alone:
                            // if dicMapIpOs holds an address, the wmi pass skips it and the ssh
                            // pass handles it.
                            if (dicMapIpOs.ContainsKey(ip) && discoveryType != "ssh")
                            {
                                continue;
                            }

                            // An address with no OS answer is skipped for ssh when other
                            // credential types exist, leaving it to them; with ssh as the only
                            // type it is still added so the external process reports a result for
                            // it.
                            if (discoveryType == "ssh" && !dicMapIpOs.ContainsKey(ip))
                            {
                                
                                bool anyOtherCredentialExist = commandTarget.credentialsList!.Any(x => x.discoveryType != discoveryType);
                                if (anyOtherCredentialExist)
                                {
                                    Shared.Logger.Debug($"There is no machine found for ssh Discovery with IP : {ip}. application will try with other credentials.");
                                    continue;
                                }
                                Shared.Logger.Debug($"No Othere credential exist so we will add machine even though it is not ssh competeble. to handle msg.");
                            }

                            DiscoveryContext discoveryContext = new DiscoveryContext();
                            discoveryContext.DiscoveryCredentialProfiles = new List<DiscoveryCredentialProfile>();
                            discoveryContext.credential = "x";
                            discoveryContext.UserName = "x";
                            discoveryContext.port = 0;
                            discoveryContext.DiscoveryType = discoveryType;
                            discoveryContext.ObjectIp = ip;
                            // Each context gets every credential of its type, with passwords
                            // decrypted here.
                            discoveryContext.DiscoveryCredentialProfiles = GetCredentialProfiles(lstCredentials, ip);
                            if (discoveryType == "ssh")
                            {
                                if (dicMapIpOs.ContainsKey(ip))
                                {
                                    // The probe's OS name is normalized by GetOsName and used to
                                    // fetch the Linux command set, once per address.
                                    string osName = GetOsName(dicMapIpOs[ip]);
                                    List<LinuxCommand> commands = restService.FetchQueryForLinux(osName);
                                    discoveryContext.commands = commands;
                                    discoveryContext.osName = osName;
                                    discoveryContext.scanLinuxSoftwareData = commandTarget.scanLinuxSoftwareData;
                                    discoveryContext.enableVMDiscoveryOnHyperV = commandTarget.enableVMDiscoveryOnHyperV;

                                    if (dicSSHResultData.ContainsKey(ip))
                                    {
                                        var resultData = dicSSHResultData[ip];
                                        // When the probe recorded a working username, the profiles
                                        // are narrowed to credentials with that username, compared
                                        // case-insensitively; the probe's recorded password is not
                                        // used.
                                        if (resultData != null && !string.IsNullOrEmpty(resultData.username))
                                        {
                                            discoveryContext.DiscoveryCredentialProfiles = new List<DiscoveryCredentialProfile>();
                                            var creds = lstCredentials?.Where(x => x.discoveryType == discoveryType && x.userName.Equals(resultData.username, StringComparison.OrdinalIgnoreCase))?.ToList();
                                            foreach (var cred in creds!)
                                            {
                                                DiscoveryCredentialProfile discoveryCredentialProfile = new DiscoveryCredentialProfile();
                                                discoveryCredentialProfile.ObjectIp = ip;
                                                discoveryCredentialProfile.username = cred.userName;
                                                discoveryCredentialProfile.password = CryptoUtil.DecryptStringAES(cred.password);
                                                discoveryCredentialProfile.port = cred.port;
                                                discoveryContext.DiscoveryCredentialProfiles.Add(discoveryCredentialProfile);
                                            }
                                            Shared.Logger.Info($"Credential count : {creds?.Count} for Machine : {ip}");
                                        }
                                    }
                                }
                            }
                            // Only wmi contexts carry the WMI and registry query lists.
                            if (discoveryType == "wmi")
                            {
                                discoveryContext.classes = wmiClasses;
                                discoveryContext.regclasses = regclasses;
                            }

                            goConfigObj.DiscoveryContexts.Add(discoveryContext);
                            Shared.Logger.Debug($"machine {ip} added for {discoveryType} discovery type.");
                        }
                    }
                }

                // One external-process run covers the whole batch.
                string arguments = Common.CreateConfigFileForGo(goConfigObj);
                Shared.Logger.Info($"Calling Go Console with argument : {arguments} to perform Discovery.");
                results = Common.InvokeGoProcessAndWaitForOutput(arguments, false);
                Shared.Logger.Info($"Go Application Completed task. result count : {results.Count}");
            }
            catch (Exception ex)
            {
                Shared.Logger.Error($"error while invoking and getting result from discovery console.", ex);
            }
            return results;
        }

        /// <summary>
        /// Ping payload: icmpUpdate is true and ciList holds the reachable addresses that
        /// NetworkUtils.GetPingableIpsFromList returns, tagged with the Windows CI type name.
        /// </summary>
        private PingableAssetInput GetPingableAssetDataToSend(ResolveCommandTarget commandTarget, List<string> lstOfIpsinRange)
        {
            var pingableAssetInput = new PingableAssetInput();
            pingableAssetInput.networkId = commandTarget.networkId;
            pingableAssetInput.uuid = commandTarget.uuid;
            pingableAssetInput.icmpUpdate = true;
            pingableAssetInput.scanPurpose = commandTarget.scanPurpose;
            pingableAssetInput.addAssetInCmdb = commandTarget.addAssetInCmdb;
            pingableAssetInput.pollerId = Shared.PollerId;
            pingableAssetInput.nodesToBeScanned = lstOfIpsinRange;
            pingableAssetInput.ciList = NetworkUtils.GetPingableIpsFromList(lstOfIpsinRange, CIType.WINDOWS_CI.ToString());
            return pingableAssetInput;
        }

        /// <summary>
        /// Address-list payload with icmpUpdate false and no ping results.
        /// </summary>
        private IPDataInput GetIpDataToSend(ResolveCommandTarget commandTarget, List<string> lstOfIpsinRange)
        {
            var ipData = new IPDataInput();
            ipData.networkId = commandTarget.networkId;
            ipData.uuid = commandTarget.uuid;
            ipData.nodesToBeScanned = lstOfIpsinRange;
            ipData.icmpUpdate = false;
            ipData.scanPurpose = commandTarget.scanPurpose;
            ipData.addAssetInCmdb = commandTarget.addAssetInCmdb;
            ipData.pollerId = Shared.PollerId;
            return ipData;
        }

        /// <summary>
        /// Applies DNS servers for a command. dnsConfig wins whenever its id is positive, even with
        /// an empty primaryDns, in which case nothing is applied and dnsConfigurationRest is not
        /// consulted. The applied values are kept in Shared so UpdateAndResetDNSConfig removes
        /// exactly those.
        /// </summary>
        private void UpdateAndSetDNSConfig(ResolveCommandTarget commandTarget)
        {
            try
            {
                if (commandTarget.dnsConfig != null && commandTarget.dnsConfig.id > 0)
                {
                    if (!string.IsNullOrEmpty(commandTarget.dnsConfig.primaryDns))
                    {
                        Shared.PrimaryDNS = commandTarget.dnsConfig.primaryDns;
                        Shared.SecondaryDNS = commandTarget.dnsConfig.secondaryDns;
                        Shared.Logger.Info("Setting DNS Value. Primary : " + Shared.PrimaryDNS + " Secondary : " + Shared.SecondaryDNS);
                        SysUtility.AddDNSEntry(Shared.PrimaryDNS, Shared.SecondaryDNS);
                    }
                }
                else if (commandTarget.dnsConfigurationRest != null && commandTarget.dnsConfigurationRest.id > 0
                    && !string.IsNullOrEmpty(commandTarget.dnsConfigurationRest.primaryDns))
                {
                    Shared.PrimaryDNS = commandTarget.dnsConfigurationRest.primaryDns;
                    Shared.SecondaryDNS = commandTarget.dnsConfigurationRest.secondaryDns;
                    Shared.Logger.Info("Setting DNS Value. Primary : " + Shared.PrimaryDNS + " Secondary : " + Shared.SecondaryDNS);
                    SysUtility.AddDNSEntry(Shared.PrimaryDNS, Shared.SecondaryDNS);
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while setting DNS.", ex);
            }
        }

        /// <summary>
        /// Uses the same selection as UpdateAndSetDNSConfig, but removes the values saved in Shared
        /// rather than re-reading the target, then clears them to empty.
        /// </summary>
        private void UpdateAndResetDNSConfig(ResolveCommandTarget commandTarget)
        {
            try
            {
                if (commandTarget.dnsConfig != null && commandTarget.dnsConfig.id > 0)
                {
                    if (!string.IsNullOrEmpty(commandTarget.dnsConfig.primaryDns))
                    {
                        Shared.Logger.Info("Resetting DNS Value. Primary : " + Shared.PrimaryDNS + " Secondary : " + Shared.SecondaryDNS);
                        SysUtility.RemoveDNSEntry(Shared.PrimaryDNS, Shared.SecondaryDNS);
                        Shared.PrimaryDNS = string.Empty;
                        Shared.SecondaryDNS = string.Empty;
                    }
                }
                else if (commandTarget.dnsConfigurationRest != null && commandTarget.dnsConfigurationRest.id > 0
                    && !string.IsNullOrEmpty(commandTarget.dnsConfigurationRest.primaryDns))
                {
                    Shared.Logger.Info("Resetting DNS Value. Primary : " + Shared.PrimaryDNS + " Secondary : " + Shared.SecondaryDNS);
                    SysUtility.RemoveDNSEntry(Shared.PrimaryDNS, Shared.SecondaryDNS);
                    Shared.PrimaryDNS = string.Empty;
                    Shared.SecondaryDNS = string.Empty;
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while setting DNS.", ex);
            }
        }

        /// <summary>
        /// Syncs the poller ID into Shared, the INI file and config only when it differs from the
        /// stored one, so the file is written once per change.
        /// </summary>
        private void UpdatePollerConfigFromRefreshData(RefreshData refreshData)
        {
            if (Shared.pConfig.PollerId != refreshData.pollerId)
            {
                Shared.PollerId = refreshData.pollerId;
                Shared.pConfig.PollerId = refreshData.pollerId;
                //updating poller id in local config file.
                Shared.Logger.Info("Updating Config file.");
                Shared.pConfig.WritetoINI("General", "pollerid", Convert.ToString(Shared.pConfig.PollerId));
                config.PollerID = refreshData.pollerId;
                Shared.Logger.Info("Config file Updated.");
            }
        }

        /// <summary>
        /// StartupCall is true only for the first refresh after start; it is cleared after
        /// RefreshRequest returns, so the input for that first request is built while it is still
        /// true.
        /// </summary>
        private RefreshData GetRefreshCycleData(Configuration config)
        {
            Shared.Logger.Info("Calling Refresh Cycle.");
            // The refresh input is rebuilt from config on every call.
            RefreshCycleInput refreshCycleInput = SysUtility.GetRefreshCycleInputData(config);

            RefreshData refreshData = restService.RefreshRequest(config, refreshCycleInput);
            if (config.StartupCall)
            {
                config.StartupCall = false;
                Shared.Logger.Info("Refresh Cycle Called with startup.");
            }
            else
            {
                Shared.Logger.Info("Refresh Cycle Called.");
            }
            return refreshData;
        }

        /// <summary>
        /// Probes each address of a batch over SSH with every ssh credential in one
        /// external-process run of type sshosname, and returns two maps keyed by address: the OS
        /// name, and the username and password reported with it. The discoveryTypeList parameter is
        /// not read. Without ssh credentials both maps come back empty.
        /// </summary>
        private (Dictionary<string, string>, Dictionary<string, SSHResultData>) GetSSHDetailUsingGO(List<string> discoveryTypeList, List<string> batchedList, ResolveCommandTarget commandTarget)
        {
            Dictionary<string, string> dicMapIpOs = new Dictionary<string, string>();
            Dictionary<string, SSHResultData> dicSSHResultData = new Dictionary<string, SSHResultData>();
            try
            {
                var discoveryType = "ssh";
                List<CredentialsList>? lstCredentials = commandTarget.credentialsList?.Where(x => x.discoveryType == discoveryType)?.ToList();
                Shared.Logger.Debug($"{discoveryType} Credential List : {lstCredentials?.Count}");

                if (lstCredentials?.Count > 0)
                {
                    GoConfigObj goConfigObj = new GoConfigObj();
                    goConfigObj.DiscoveryContexts = new List<DiscoveryContext>();
                    foreach (string ip in batchedList)
                    {
                        DiscoveryContext discoveryContext = new DiscoveryContext();
                        discoveryContext.DiscoveryCredentialProfiles = new List<DiscoveryCredentialProfile>();
                        discoveryContext.credential = "t";
                        discoveryContext.UserName = "t";
                        discoveryContext.port = 0;
                        discoveryContext.DiscoveryType = "sshosname";
                        discoveryContext.ObjectIp = ip;
                        // Every address gets all ssh credentials; the result may name the username
                        // and password that were used.
                        discoveryContext.DiscoveryCredentialProfiles = GetCredentialProfiles(lstCredentials!, ip);
                        goConfigObj.DiscoveryContexts.Add(discoveryContext);
                        Shared.Logger.Debug($"machine {ip} added for {discoveryType}osname discovery type.");
                    }

                    string arguments = Common.CreateConfigFileForGo(goConfigObj);
                    var results = Common.InvokeGoProcessAndWaitForOutput(arguments, false);

                    // Each output line is Base64 of UTF-8 JSON; a line that fails to decode or
                    // parse is skipped silently.
                    foreach (var result in results)
                    {
                        try
                        {
                            if (!string.IsNullOrEmpty(result))
                            {
                                byte[] decodedBytes = Convert.FromBase64String(result);
                                string decodedString = Encoding.UTF8.GetString(decodedBytes);

                                string osName = "";
                                string ip = "";
                                string userName = "";
                                string password = "";
                                JObject resultData = JObject.Parse(decodedString);
                                // The OS name comes from osdata.NAME; a result without one is
                                // recorded in neither map.
                                if (resultData["osdata"] != null)
                                {
                                    osName = Convert.ToString(resultData["osdata"]!["NAME"])!;
                                }

                                if (resultData["ipAddress"] != null)
                                {
                                    ip = Convert.ToString(resultData["ipAddress"]!)!;
                                }

                                // The first result for an address wins; later ones are ignored.
                                if (!dicMapIpOs.ContainsKey(ip) && !string.IsNullOrEmpty(osName))
                                {
                                    dicMapIpOs.TryAdd(ip, osName);
                                }

                                if (resultData["username"] != null)
                                {
                                    userName = Convert.ToString(resultData["username"]!)!;
                                }

                                if (resultData["password"] != null)
                                {
                                    password = Convert.ToString(resultData["password"]!)!;
                                }

                                // Credentials are recorded only for results that have both an OS
                                // name and a username.
                                if (!dicSSHResultData.ContainsKey(ip) && !string.IsNullOrEmpty(osName) && !string.IsNullOrEmpty(userName))
                                {
                                    dicSSHResultData.TryAdd(ip, new SSHResultData()
                                    {
                                        osname = osName,
                                        username = userName,
                                        password = password
                                    });
                                }
                            }
                        }
                        catch
                        {

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error($"error while getting configuration details from ssh.", ex);
            }
            return (dicMapIpOs, dicSSHResultData);
        }
        /// <summary>
        /// Fetches poller config again and, when the refresh cycle changed, stores it in
        /// Shared.pConfig and the INI file; the tick handler reads it every minute, so it applies
        /// from the next tick. If the timer was never created because RefreshCycle started at 0 or
        /// less, the new value has no effect until the constructor runs again. The command is
        /// marked success even when the fetch returned false.
        /// </summary>
        private void ExecuteUpdateConfigCommand(int commandId)
        {
            //# this command id used as a manual call to update configuration value.
            //# updating local config and status.
            Shared.Logger.Debug("Found update_config command. acquiring new config.");
            if (AcquireConfigurationFromServer())
            {
                if (Shared.pConfig.RefreshCycle != pollerConfig.refreshCycle)
                {
                    Shared.pConfig.RefreshCycle = pollerConfig.refreshCycle;
                    Shared.pConfig.WritetoINI("Configuration", "refresh_cycle", Convert.ToString(Shared.pConfig.RefreshCycle));
                }
            }
            restService.UpdateCommandStatus(config, commandId, CommandState.success.ToString());
            Shared.Logger.Debug($"new configuration acquired from server.. refresh cycle : {Shared.pConfig.RefreshCycle}");
        }


        /// <summary>
        /// Maps a free-form OS name to the key passed to FetchQueryForLinux. Spaces and tabs are
        /// removed, then substrings are tested in order and the first match wins: Red Hat
        /// Enterprise Linux becomes RedHatEnterpriseLinux and maps to unix_red_hat, and any name
        /// containing mac maps to mac. Unmatched names become unix_ plus the lowercase name without
        /// quotes, so Arch Linux gives unix_archlinux. A null name throws inside the try and
        /// returns the initial unix_ubuntu.
        /// </summary>
        private string GetOsName(string osName)
        {
            string formattedOs = "unix_ubuntu";
            try
            {
                Shared.Logger.Debug("OS Name : " + osName);
                osName = osName.Replace(" ", "").Replace("\t", "");
                if (osName.IndexOf("mac", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    formattedOs = "mac";
                }
                else if (osName.IndexOf("ubuntu", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    formattedOs = "unix_ubuntu";
                }
                else if (osName.IndexOf("redhat", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    formattedOs = "unix_red_hat";
                }
                else if (osName.IndexOf("centos", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    formattedOs = "unix_centos";
                }
                else if (osName.IndexOf("fedora", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    formattedOs = "unix_fedora";
                }
                else if (osName.IndexOf("linuxmint", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    formattedOs = "unix_mint";
                }
                else if (osName.IndexOf("debian", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    formattedOs = "unix_debian";
                }
                else if (osName.IndexOf("opensuse", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    formattedOs = "unix_open_suse";
                }
                else if (osName.IndexOf("oraclelinux", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    formattedOs = "unix_oracle_linux";
                }
                else
                {
                    formattedOs = "unix_" + osName.Replace("\"", "").Replace(" ", "").ToLower();
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while fetching OS name", ex);
            }
            return formattedOs;

        }

        /// <summary>
        /// One profile per credential for the given address, in input order, with the stored
        /// password decrypted through CryptoUtil.DecryptStringAES.
        /// </summary>
        private List<DiscoveryCredentialProfile> GetCredentialProfiles(List<CredentialsList> credentialsList, string ip)
        {
            List<DiscoveryCredentialProfile> discoveryCredentialProfiles = new List<DiscoveryCredentialProfile>();
            foreach (var credential in credentialsList)
            {
                DiscoveryCredentialProfile discoveryCredentialProfile = new DiscoveryCredentialProfile();
                discoveryCredentialProfile.ObjectIp = ip;
                discoveryCredentialProfile.username = credential.userName;
                discoveryCredentialProfile.password = CryptoUtil.DecryptStringAES(credential.password);
                discoveryCredentialProfile.port = credential.port;
                discoveryCredentialProfiles.Add(discoveryCredentialProfile);
            }
            return discoveryCredentialProfiles;
        }

        /// <summary>
        /// Makes a new T and copies each public property from obj onto it. String values lose
        /// double quotes and the two-character sequence \n\r (not \r\n); other values are assigned
        /// as they are, so reference-type properties are shared with obj. Null values are skipped,
        /// leaving the defaults from new T(), and a null obj returns a default instance. If a
        /// property throws, its value is read and copied again without the string changes.
        /// </summary>
        internal T ReplaceQuotes<T>(T obj) where T : new()
        {
            T cloned = new T();
            if (obj == null)
            {
                return cloned;
            }
            Type objectType = obj.GetType();
            PropertyInfo[] properties = objectType.GetProperties();
            foreach (var property in properties)
            {
                try
                {
                    if (property.PropertyType.Name.ToLower() == typeof(string).Name.ToLower())
                    {
                        var value = property.GetValue(obj, null);
                        if (value != null)
                        {
                            value = Convert.ToString(value)!.Replace("\"", "").Replace("\n\r", "");
                            property.SetValue(cloned, value, null);
                        }
                    }
                    else
                    {
                        var value = property.GetValue(obj, null);
                        if (value != null)
                        {
                            property.SetValue(cloned, value, null);
                        }

                    }


                }
                catch (Exception)
                {
                    var value = property.GetValue(obj, null);
                    if (value != null)
                    {
                        property.SetValue(cloned, value, null);
                    }
                }
            }
            return cloned;
        }

        /// <summary>
        /// Turns one discovery result JSON into a DiscoverDataInput of type WindowsCI. Identity
        /// fields come from the first row of several WMI lists, each read in its own try so a
        /// missing list leaves only that field unset; component lists are copied with multi-valued
        /// fields flattened to parenthesized text. Any other error is logged and the partly filled
        /// object is returned.
        /// </summary>
        private DiscoverDataInput PrepareDiscoverDataToSend(string json, List<QueryData> queryData)
        {
            DiscoverDataInput discoverDataInput = new DiscoverDataInput();
            try
            {
                GoResultData goResultData = JsonConvert.DeserializeObject<GoResultData>(json)!;
                discoverDataInput.type = "WindowsCI";
                var ip = goResultData?.ipAddress;
                discoverDataInput.ipAddress = ip;
                discoverDataInput.errors = goResultData?.errors;
                try
                {
                    // An empty WMI host name falls back to SysUtility.GetHostNameOfRemoteMachine
                    // for the result's address.
                    discoverDataInput.hostName = goResultData?.Win32_ComputerSystem![0].name;
                    if (string.IsNullOrEmpty(discoverDataInput.hostName))
                    {
                        discoverDataInput.hostName = SysUtility.GetHostNameOfRemoteMachine(ip!, "172.16.8.211", "172.16.10.1");
                    }
                }
                catch
                {

                }
                try
                {
                    // The subnet mask is worked out by SysUtility from the result's address, not
                    // taken from WMI.
                    discoverDataInput.subnetMask = SysUtility.GetSubnetMask(ip!);
                }
                catch
                {

                }
                try
                {
                    discoverDataInput.macAddress = goResultData?.Win32_NetworkAdapter![0].macaddress;
                }
                catch
                {

                }
                try
                {
                    discoverDataInput.serialNumber = goResultData!.Win32_BaseBoard![0].serialnumber;
                }
                catch
                {

                }
                try
                {
                    discoverDataInput.uuid = goResultData!.Win32_ComputerSystemProduct![0].uuid;
                }
                catch
                {

                }
                try
                {
                    // partofdomain decides whether the domain or the workgroup name is reported.
                    if (Convert.ToBoolean(goResultData!.Win32_ComputerSystem![0].partofdomain))
                    {
                        discoverDataInput.domainName = goResultData!.Win32_ComputerSystem![0].domain;
                    }
                    else
                    {
                        discoverDataInput.domainName = goResultData!.Win32_ComputerSystem![0].workgroup;
                    }
                }
                catch
                {

                }

                discoverDataInput.componentsData = new ComponentsData();

                // Network adapters are copied as they are, only when the list has rows.
                if (goResultData!.Win32_NetworkAdapter?.Count > 0)
                {
                    discoverDataInput.componentsData.Win32NetworkAdapter = new List<Win32NetworkAdapter>();
                    discoverDataInput.componentsData.Win32NetworkAdapter = goResultData.Win32_NetworkAdapter;
                }
                if (goResultData.Win32_OperatingSystem?.Count > 0)
                {
                    discoverDataInput.componentsData.Win32_OperatingSystem = new List<Win32OperatingSystem>();
                    foreach (var item in goResultData.Win32_OperatingSystem)
                    {
                        // muilanguages is flattened and each OS row goes through ReplaceQuotes, so
                        // the stored rows are copies without double quotes.
                        item.muilanguages = GetStringFromObject(item.muilanguages);
                        discoverDataInput.componentsData.Win32_OperatingSystem.Add(ReplaceQuotes(item));
                    }
                }
                discoverDataInput.componentsData.Win32_PointingDevice = goResultData.Win32_PointingDevice;

                discoverDataInput.componentsData.Win32_LogicalDisk = goResultData.Win32_LogicalDisk;

                discoverDataInput.componentsData.Win32_Share = goResultData.Win32_Share;

                discoverDataInput.componentsData.Win32_UserAccount = goResultData.Win32_UserAccount;
                if (goResultData.Win32_BaseBoard?.Count > 0)
                {
                    foreach (var item in goResultData.Win32_BaseBoard)
                    {
                        item.configoptions = GetStringFromObject(item.configoptions);
                    }
                    discoverDataInput.componentsData.Win32_BaseBoard = goResultData.Win32_BaseBoard;
                }
                if (goResultData.Win32_ComputerSystem?.Count > 0)
                {
                    foreach (var item in goResultData.Win32_ComputerSystem)
                    {
                        try
                        {
                            // Every computer-system row gets the UUID of the first product row;
                            // without product rows its UUID is left as it was.
                            item.uuid = goResultData.Win32_ComputerSystemProduct![0].uuid;
                        }
                        catch
                        {

                        }
                        item.roles = GetStringFromObject(item.roles);
                        item.bootstatus = GetStringFromObject(item.bootstatus);
                        item.oemstringarray = GetStringFromObject(item.oemstringarray);
                    }
                    discoverDataInput.componentsData.Win32_ComputerSystem = goResultData.Win32_ComputerSystem;
                }
                // Multi-valued fields such as chassistypes, biosversion and the cache SRAM types
                // are flattened through GetStringFromObject before their lists are attached.
                if (goResultData.Win32_SystemEnclosure?.Count > 0)
                {
                    foreach (var item in goResultData.Win32_SystemEnclosure)
                    {
                        item.chassistypes = GetStringFromObject(item.chassistypes);
                    }
                    discoverDataInput.componentsData.Win32_SystemEnclosure = goResultData.Win32_SystemEnclosure;
                }
                if (goResultData.Win32_Bios?.Count > 0)
                {
                    foreach (var item in goResultData.Win32_Bios)
                    {
                        item.biosversion = GetStringFromObject(item.biosversion);
                    }
                    discoverDataInput.componentsData.Win32_Bios = goResultData.Win32_Bios;
                }

                if (goResultData.Win32_CacheMemory?.Count > 0)
                {
                    foreach (var item in goResultData.Win32_CacheMemory)
                    {
                        item.currentsram = GetStringFromObject(item.currentsram);
                        item.supportedsram = GetStringFromObject(item.supportedsram);
                    }
                    discoverDataInput.componentsData.Win32_CacheMemory = goResultData.Win32_CacheMemory;
                }
                discoverDataInput.componentsData.Win32_ComputerSystemProduct = goResultData.Win32_ComputerSystemProduct;

                discoverDataInput.componentsData.Win32_DesktopMonitor = goResultData.Win32_DesktopMonitor;

                discoverDataInput.componentsData.Win32_diskdrive = goResultData.Win32_DiskDrive;

                discoverDataInput.componentsData.Win32_Keyboard = goResultData.Win32_Keyboard;

                discoverDataInput.componentsData.Win32_MotherboardDevice = goResultData.Win32_MotherboardDevice;
                // Configuration rows are attached only when the list has rows; a null or empty
                // list leaves the component unset.
                if (goResultData.Win32_NetworkAdapterConfiguration != null)
                {
                    if (goResultData.Win32_NetworkAdapterConfiguration?.Count > 0)
                    {
                        foreach (var item in goResultData.Win32_NetworkAdapterConfiguration!)
                        {

                            // Multi-line address fields are joined with commas and wrapped in
                            // parentheses; example: a\r\nb becomes (a,b), and a null field becomes
                            // ().
                            item.defaultipgateway = "(" + item.defaultipgateway?.Replace("\r\n", ",") + ")";
                            item.dnsdomainsuffixsearchorder = GetStringFromObject(item.dnsdomainsuffixsearchorder);
                            item.dnsserversearchorder = GetStringFromObject(item.dnsserversearchorder);
                            item.gatewaycostmetric = GetStringFromObject(item.gatewaycostmetric);
                            item.ipaddress = "(" + item.ipaddress?.Replace("\r\n", ",") + ")";
                            item.ipsecpermitipprotocols = GetStringFromObject(item.ipsecpermitipprotocols);
                            item.ipsecpermittcpports = GetStringFromObject(item.ipsecpermittcpports);
                            item.ipsecpermitudpports = GetStringFromObject(item.ipsecpermitudpports);
                            item.ipsubnet = "(" + item.ipsubnet?.Replace("\r\n", ",") + ")";

                        }
                        discoverDataInput.componentsData.Win32_NetworkAdapterConfiguration = goResultData.Win32_NetworkAdapterConfiguration;
                    }
                }

                // The remaining lists are copied unchanged, null ones included.
                discoverDataInput.componentsData.Win32_PhysicalMemory = goResultData.Win32_PhysicalMemory;

                discoverDataInput.componentsData.Win32_Processor = goResultData.Win32_Processor;

                discoverDataInput.componentsData.Win32_Product = goResultData.Win32_Product;

                discoverDataInput.componentsData.Softwarelicensingproduct = goResultData.softwarelicensingproduct;
                discoverDataInput.componentsData.softwarelicensingservice = goResultData.softwarelicensingservice;
                if (goResultData.WmiMonitorID?.Count > 0)
                {
                    discoverDataInput.componentsData.WmiMonitorID = new List<WmiMonitorID>();
                    string missingInfo = "";
                    // missingInfo holds the missingprops manufacturer text with line breaks turned
                    // into commas, or stays empty.
                    if (goResultData.missingprops != null && goResultData.missingprops.manufacturename != null)
                    {
                        missingInfo = goResultData.missingprops.manufacturename.Replace("\r\n", ",");
                    }

                    foreach (var item in goResultData.WmiMonitorID)
                    {
                        try
                        {
                            // Braces and a trailing ...} are stripped; when missingInfo starts
                            // with the first two characters of the stripped name, it replaces the
                            // name. A name shorter than two characters throws, the error is
                            // swallowed and the row is still added with the changes made so far.
                            item.manufacturername = item.manufacturername.Replace("{", "").Replace("...}", "");
                            if (missingInfo.StartsWith(item.manufacturername.Substring(0, 2)))
                            {
                                item.manufacturername = missingInfo;
                            }
                            item.serialnumberid = item.serialnumberid.Replace("{", "(").Replace("...}", ")");
                            item.productcodeid = item.productcodeid.Replace("{", "(").Replace("...}", ")");
                        }
                        catch
                        {

                        }
                        discoverDataInput.componentsData.WmiMonitorID.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while Preparing data for remote : ", ex);
            }
            return discoverDataInput;
        }

        /// <summary>
        /// Wraps the value's text in parentheses and removes square brackets and double quotes.
        /// string.Join with a single object argument uses that object's ToString, so a value whose
        /// text is ["a","b"] becomes (a,b).
        /// </summary>
        private string GetStringFromObject(object item)
        {
            try
            {
                string strItem = "(" + string.Join(",", item) + ")";
                if (strItem != null && strItem.Length > 1)
                {
                    strItem = strItem.Replace("[", "").Replace("]", "").Replace("\"", "");
                }
                return strItem!;
            }
            catch (Exception)
            {
                return string.Join("", item);
            }
        }

        /// <summary>
        /// Flattens the WMI entries of every query block into class names, skipping blocks with no
        /// WMI entries.
        /// </summary>
        private List<string> GetWmiClassesFromResponseData(List<QueryData> queryData)
        {
            List<List<Wmi>?> data = queryData.Where(x => x.wmi != null && x.wmi.Count > 0).Select(y => y.wmi).ToList();
            List<string> wmiClasses = new List<string>();
            try
            {
                foreach (var wmiList in data)
                {
                    foreach (var wmi in wmiList!)
                    {
                        wmiClasses.Add(wmi.@class!);
                    }
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while Getting ", ex);
            }
            return wmiClasses;
        }
        /// <summary>
        /// Same flattening but keeps whole Wmi objects; isNew only selects this overload.
        /// </summary>
        private List<Wmi> GetWmiClassesFromResponseData(List<QueryData> queryData, bool isNew)
        {
            List<List<Wmi>?> data = queryData.Where(x => x.wmi != null && x.wmi.Count > 0).Select(y => y.wmi).ToList();
            List<Wmi> wmiClasses = new List<Wmi>();
            try
            {
                foreach (var wmiList in data)
                {
                    foreach (var wmi in wmiList!)
                    {
                        wmiClasses.Add(wmi);
                    }
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while Getting ", ex);
            }
            return wmiClasses;
        }

        /// <summary>
        /// Registry entries become class=&gt;path=&gt;props strings; example: class C, path P and
        /// props X give C=&gt;P=&gt;X.
        /// </summary>
        private List<string> GetREGClassesFromResponseData(List<QueryData> queryData)
        {
            List<List<Reg>?> data = queryData.Where(x => x.reg != null && x.reg.Count > 0).Select(y => y.reg).ToList();
            List<string> regClasses = new List<string>();
            try
            {
                foreach (var regList in data)
                {
                    foreach (var reg in regList!)
                    {
                        string @class = $"{reg.@class!}=>{reg.path}=>{reg.props}";
                        regClasses.Add(@class);
                    }
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while Getting ", ex);
            }
            return regClasses;
        }
        /// <summary>
        /// Keeps whole Reg objects; isNew only selects this overload.
        /// </summary>
        private List<Reg> GetREGClassesFromResponseData(List<QueryData> queryData, bool isNew)
        {
            List<List<Reg>?> data = queryData.Where(x => x.reg != null && x.reg.Count > 0).Select(y => y.reg).ToList();
            List<Reg> regClasses = new List<Reg>();
            try
            {
                foreach (var regList in data)
                {
                    foreach (var reg in regList!)
                    {
                        regClasses.Add(reg);
                    }
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while Getting ", ex);
            }
            return regClasses;
        }

        /// <summary>
        /// Pings each address in turn and returns WindowsCI entries for those that answer; an
        /// exception stops the walk and returns the entries found so far.
        /// </summary>
        private List<CiList> GetPingableIpsFromList(List<string> lstOfIpsinRange)
        {
            List<CiList> cilist = new List<CiList>();
            try
            {
                foreach (var ipStr in lstOfIpsinRange)
                {
                    if (NetworkUtils.IsMachinePingable(ipStr))
                    { //instead of snmp discovery we will add this ip and os unknown.
                        cilist.Add(new CiList() { type = "WindowsCI", ipAddress = ipStr });
                    }
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error While Checking whether machine is up or not.", ex);
            }
            return cilist;
        }
        /// <summary>
        /// this function is to iitialize Shared and Configuration object
        /// </summary>
        private void InitializeConfigurations()
        {
            // The logger is set up first because the lines below write through Shared.Logger.
            Shared.InitializeLogger(3);
            Shared.LogExeDetails(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DiscoveryService.exe"), Shared.pConfig);

            Shared.Logger.Info("Setting Poller basic Configurations.");
            // Combines values probed from the local system with poller settings from
            // Shared.pConfig; StartupCall starts true so the first refresh is built as a startup
            // call.
            config = new Configuration();

            config.OSPlatform = SysUtility.GetOSPlatform();
            config.OSFlavour = SysUtility.GetOSFlavour();
            config.AgentHome = SysUtility.GetAgentHome();
            config.UUID = SysUtility.GetUUID();
            config.IPAddress = SysUtility.GetIPAddress();
            config.Arch = SysUtility.GetArchitecture();

            config.AgentVersion = Shared.pConfig.PollerVersion;
            // Shared.PollerId and config.PollerID start from the stored ID;
            // UpdatePollerConfigFromRefreshData replaces both when the server reports another.
            Shared.PollerId = config.PollerID = Shared.pConfig.PollerId;
            config.ServerURL = Shared.pConfig.ServerURL;
            config.StartupCall = true;
            config.PollerVersion = Shared.pConfig.PollerVersion;
            config.SecureAuth = Shared.pConfig.SecureAuth;
            config.Connected = Shared.pConfig.Connected;
            config.AllowInsecure = Shared.pConfig.AllowInsecure;
            // The same object is published on Shared.Configuration for code outside this class.
            Shared.Configuration = config;

            Shared.Logger.Info("Configuration Updated.");
        }

        /// <summary>
        /// Replaces pollerConfig with the server copy; a refreshCycle of 0 becomes 5, so the result
        /// is false only for a negative cycle.
        /// </summary>
        private bool AcquireConfigurationFromServer()
        {
            pollerConfig = restService.GetUpdatedConfig(config);
            pollerConfig.refreshCycle = pollerConfig.refreshCycle == 0 ? 5 : pollerConfig.refreshCycle;
            return pollerConfig.refreshCycle > 0;
        }

        /// <summary>
        /// Logs each non-null line of process output.
        /// </summary>
        private void Process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            string? strLine = e.Data;
            if (strLine != null)
            {
                Shared.Logger.Debug($"Received data. : {strLine}");
                if (strLine.StartsWith("Response=>"))
                {
                    strLine = strLine.Substring(11);
                }
            }
        }

        /// <summary>
        /// Moves each stored wake-on-LAN row one step per call; Discover calls it on refreshes
        /// without commands. Received and in-progress rows are woken, executed rows are updated to
        /// WOL_PINGING, rows in WAIT_PING or SERVER_SEND_FAIL report success when the host answers
        /// a ping, success rows are deleted, and failed rows are reported and deleted once the
        /// server accepts. A failure in one row is logged and the others still run.
        /// </summary>
        private void WOLCommandExecuter()
        {
            List<WOLDetail> wolDetails = Shared.dbManager.GetWolDetail();
            foreach (var item in wolDetails)
            {
                try
                {
                    Shared.Logger.Debug($"Executing wol command {item.historyID} {item.status}.");
                    bool status = false;
                    string err = string.Empty;
                    switch (item.status)
                    {
                        case WOLCommandStatus.RECEIVED:
                        case WOLCommandStatus.INPROGRESS:
                            // A packet is sent for received and in-progress rows. The row is
                            // marked executed locally only if WakeUp returns true, otherwise it is
                            // retried on the next call.
                            if (Operations.WOLService.WakeUp(item.macAddress, item.ipAddress, item.wolport))
                            {
                                Shared.dbManager.UpdateWolDetail(item.historyID, CommandResult.WOL_EXECUTED);
                                // status is passed by ref and receives whether the server accepted
                                // the report.
                                err = new RestService().UpdateWolStatus(this.config, item.historyID, WOLStatus.INITIATED, ref status);
                            }
                            break;
                        case WOLCommandStatus.EXECUTED:
                            Shared.dbManager.UpdateWolDetail(item.historyID, CommandResult.WOL_PINGING);
                            break;
                        case WOLCommandStatus.WAIT_PING:
                        case WOLCommandStatus.SERVER_SEND_FAIL:
                            // Without a ping answer no report is sent and status stays false.
                            // Example: a WAIT_PING row whose host is down is stored as
                            // WOL_SERVER_SEND_SUCCESS_PING_FAIL, a SERVER_SEND_FAIL row as
                            // WOL_SERVER_SEND_FAIL, and a host that answers with an accepted
                            // report gives WOL_SERVER_SEND_SUCCESS.
                            status = false;
                            if (NetworkUtils.IsMachinePingable(item.ipAddress!))
                            {
                                err = new RestService().UpdateWolStatus(this.config, item.historyID, WOLStatus.SUCCESS, ref status);
                            }
                            if (status)
                            {
                                Shared.dbManager.UpdateWolDetail(item.historyID, CommandResult.WOL_SERVER_SEND_SUCCESS);
                            }
                            else
                            {
                                Shared.dbManager.UpdateWolDetail(item.historyID, item.status == WOLCommandStatus.SERVER_SEND_FAIL ? CommandResult.WOL_SERVER_SEND_FAIL : CommandResult.WOL_SERVER_SEND_SUCCESS_PING_FAIL);
                            }
                            break;
                        case WOLCommandStatus.SUCCESS:
                            Shared.dbManager.DeleteWolDetail(item.historyID);
                            break;
                        case WOLCommandStatus.FAILED:
                            status = false;
                            // The row is deleted only after the server accepts the failed report,
                            // so a rejected report is sent again on the next call.
                            err = new RestService().UpdateWolStatus(this.config, item.historyID, WOLStatus.FAILED, ref status);
                            if (status)
                            {
                                Shared.dbManager.DeleteWolDetail(item.historyID);
                            }
                            break;
                        default:
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Shared.Logger.Error($"Error While Executing wol command {item.historyID} {item.status}.", ex);
                }
            }
        }

        /// <summary>
        /// Finishes a pending upgrade marked by a backup folder in DATADIR: restores config.ini
        /// and, only together with it, appsettings.json, copies Updater.log from the backup or else
        /// the system folder, and waits 12 seconds. restart_required is set only when config.ini
        /// was restored.
        /// </summary>
        private void CompleteUpgrade()
        {
            if (Directory.Exists(Path.Combine(Shared.DATADIR, "backup")))
            {
                try
                {
                    try
                    {
                        Shared.Logger.Info("Get working config.");
                        if (File.Exists(Path.Combine(Shared.DATADIR, "backup", "config.ini")))
                        {
                            File.Copy(Path.Combine(Shared.DATADIR, "backup", "config.ini"), Path.Combine(Shared.CurrentWorkingDirectory, "config.ini"), true);
                            if (File.Exists(Path.Combine(Shared.DATADIR, "backup", "appsettings.json")))
                            {
                                File.Copy(Path.Combine(Shared.DATADIR, "backup", "appsettings.json"), Path.Combine(Shared.CurrentWorkingDirectory, "appsettings.json"), true);
                            }
                            Shared.Logger.Info("Working config restored.");
                            restart_required = true;

                            var updaterLog = Path.Combine(Shared.DATADIR, "backup", "Updater.log");
                            if (File.Exists(updaterLog))
                            {
                                File.Copy(updaterLog, Path.Combine(Shared.CurrentWorkingDirectory, "Updater.log"), true);
                            }
                            else
                            {
                                updaterLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Updater.log");
                                if (File.Exists(updaterLog))
                                {
                                    File.Copy(updaterLog, Path.Combine(Shared.CurrentWorkingDirectory, "Updater.log"), true);
                                }
                            }

                            Thread.Sleep(1000 * 12);
                            Shared.Logger.Info("Updater log copied.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Shared.Logger.Error($"Working config restore failed. Error : '{ex.Message}'");
                    }

                    // The backup folder is deleted even when the restore failed, so the restore is
                    // tried only once.
                    Directory.Delete(Path.Combine(Shared.DATADIR, "backup"), true);
                }
                catch (Exception ex1)
                {
                    Shared.Logger.Error($"Poller auto upgrade Error : '{ex1.Message}'");
                }
            }
        }

        /// <summary>
        /// Runs the updater executable from the updater subfolder through SysUtility.RunLongProcess
        /// with a -restart argument naming the service executable; errors are logged and the method
        /// returns in every case.
        /// </summary>
        private void SelfRestart()
        {
            try
            {
                Shared.Logger.Info(" Self Restart.");
                string Arguments = "ZenrerixServiceOpsPollerService.exe";
                string Response = "";

                if (SysUtility.RunLongProcess(Path.Combine(Shared.CurrentWorkingDirectory, @"updater", @"ZenrerixUpdater.exe") ?? "", "-restart \"" + Arguments + "\"", ref Response) == 0)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Poller restart check Error " + ex.Message);
            }
        }

        /// <summary>
        /// Reports upgrade commands recorded as CMD_*.json files in DATADIR: an in_progress file
        /// whose buildVersion equals the running PollerVersion is reported success, anything else
        /// failed with a note naming both versions. Each file is deleted after its report; a file
        /// that can't be read or parsed is logged and kept, so it is tried again on every refresh.
        /// </summary>
        private void CompletePollerCommandStatus()
        {
            DirectoryInfo dir = new DirectoryInfo(Shared.DATADIR);

            if (!dir.Exists)
            {
                return;
            }

            FileInfo[] statusFiles = dir.GetFiles("CMD_*.json");

            if (statusFiles.Length == 0)
            {
                return;
            }

            foreach (FileInfo statusFile in statusFiles)
            {
                // Skips a file removed after the listing was taken.
                if (!File.Exists(statusFile.FullName))
                {
                    continue;
                }

                try
                {
                    var fileContent = File.ReadAllText(statusFile.FullName);
                    string note = "";

                    var status = JsonConvert.DeserializeObject<AutoUpgradeStatus>(fileContent)!;
                    var commandId = status.commandID;
                    var commandStatus = status.status;
                    if (commandStatus == "in_progress")
                    {
                        if (status.buildVersion == config.PollerVersion)
                        {
                            note = "Poller upgrade succeed current version is " + config.PollerVersion + ".";
                            restService.UpdateCommandStatus(config, commandId, "success", note);
                            File.Delete(statusFile.FullName);
                            continue;
                        }
                        else
                        {
                            note = $"Poller upgrade failed build version is {status.buildVersion} and current version is {config.PollerVersion}.";
                            restService.UpdateCommandStatus(config, commandId, "failed", note);
                            File.Delete(statusFile.FullName);
                            continue;
                        }
                    }
                    else
                    {
                        note = $"Poller upgrade failed build version is {status.buildVersion} and current version is {config.PollerVersion}.";
                        restService.UpdateCommandStatus(config, commandId, "failed", note);
                        File.Delete(statusFile.FullName);
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    Shared.Logger.Error("Error While Writing Command State.", ex);
                    continue;
                }

            }
        }
    }
}
