/*
 * Runs a batched discovery: StartDiscovery walks the address list in slices of
 * BatchConfig.BATCH_SIZE. For each slice, PrepareContext writes a config of NmapContext entries
 * and runs the external discovery process. Its encoded JSON results are decoded, tagged with
 * networkScanData and posted through RestService.DiscoverDataCMDB, and rejected posts are stored
 * through Shared.dbManager for a later send. Before each slice is posted, server progress goes to
 * UpdateAssetDetailsForUI, which updates the summary and reports a stop request. The slice that
 * reaches the end of the list triggers a closing finalCall message. Static helpers find the nmap
 * version via where or reg query, read the Packet.dll version, and add the nmap folder to the
 * machine PATH.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using DiscoveryService.DTO;
using DiscoveryService.Extensions;
using DiscoveryService.Utils;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using static DiscoveryService.Shared;

namespace DiscoveryService.Operations
{
    internal class NmapDiscovery
    {
        /// <summary>
        /// Set once by the constructor and used by StartDiscovery for every server call, context
        /// build and command-status update.
        /// </summary>
        private RestService restService;
        private ResolveCommandTarget commandTarget;
        private Configuration config;
        public NmapDiscovery(RestService restService, ResolveCommandTarget commandTarget, Configuration configuration)
        {
            this.restService = restService;
            this.commandTarget = commandTarget;
            this.config = configuration;
        }

        /// <summary>
        /// Same target selection as NetworkScanner.CollectIpDataToScan, except that
        /// service_discovery is not accepted here and so yields an empty list.
        /// </summary>
        internal static List<string> CollectIpDataToScan(ResolveCommandTarget commandTarget)
        {
            List<string> ips = new List<string>();
            try
            {
                Dictionary<string, string> failedIpMap = new Dictionary<string, string>();

                var network = commandTarget.network;
                var scanPurpose = commandTarget.scanPurpose;
                Logger.Debug("Scan Purpose : " + scanPurpose);
                if (scanPurpose == "scan_new_asset" || scanPurpose == "ping_available_asset")
                {
                    if (network.networkType == "domain_network")
                    {
                        ips = DiscoveryCommonOperations.GetIpListForDomainNetworkScan(commandTarget, commandTarget.network);
                        if (network.excludeIpListInScan != null)
                        {
                            if (network.excludeIpListInScan?.Count > 0)
                            {
                                Logger.Debug($"Excluding {network.excludeIpListInScan.Count} Machines from scan as per user input.");
                                ips = ips.Except(network.excludeIpListInScan).ToList();
                                Logger.Debug("Machines Excluded from scan if any in exclude list.");
                            }
                        }
                    }
                    else
                    {
                        ips = NetworkUtils.GetAllIpListInRangeAndExplicitSet(network.ipRangeStart, network.ipRangeEnd, network.ipList, network.excludeIpListInScan, network.ipRangeType);
                    }
                }
                else if (scanPurpose == "update_existing_asset" || scanPurpose == "scan_now_asset")
                {
                    if (network.networkType == "domain_network")
                    {
                        commandTarget.credentialsList = new List<CredentialsList>();
                        CredentialsList credentialsList = new CredentialsList();
                        credentialsList.userName = $"{network.domainName}\\{network.username}";
                        credentialsList.password = network.password;
                        credentialsList.discoveryType = "wmi";
                        commandTarget.credentialsList.Add(credentialsList);
                        ips = NetworkUtils.GetAllIpListInHostsetAndExplicitSet(commandTarget.existingHostSet, commandTarget.existingIpSet, network.excludeIpListInScan, failedIpMap);
                    }
                    else
                    {
                        ips = NetworkUtils.GetAllIpListInHostsetAndExplicitSet(commandTarget.existingHostSet, commandTarget.existingIpSet, new List<string>(), failedIpMap);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error while getting Network Scan Data. ");
            }

            return ips ?? new List<string>();
        }

        /// <summary>
        /// lstOfIpsinRange drives the batches; a null list makes the loop test false and an empty
        /// list runs no batch, so neither sends a finalCall message and the method goes straight to
        /// DNS cleanup.
        /// </summary>
        internal void StartDiscovery(int commandId, string commandWorkType, List<string> lstOfIpsinRange, List<string> lstOfIps, DiscoverySummary discoverySummary)
        {
            int batchSize = BatchConfig.BATCH_SIZE; 
            int currentPos = 0;
            List<string> discoveredJsonData = new List<string>();
            int? totalDiscoveryFailedAssets = 0;
            string lastScanFailureReason = "";
            Logger.Debug($"Total Machines To Scan : {lstOfIpsinRange?.Count}");

            int discoveredAssets = 0;
            int failedDiscoveredAssets = 0;
            while (currentPos < lstOfIpsinRange?.Count)
            {
                // Worked example with a batch size of 100 and 250 entries: slices cover 0-99,
                // 100-199 and 200-249 while currentPos becomes 100, 200 and 300.
                List<string> currentIps = lstOfIpsinRange.Skip(currentPos).Take(batchSize).ToList();
                Logger.Debug($"Total Machines to Scan in Current Batch : {currentIps?.Count}");
                // currentPos is advanced before the initial object is built, so the last slice
                // sees currentPos >= Count and is flagged finalCall; in the example that is the
                // third slice.
                currentPos += batchSize;
                discoveredJsonData = PrepareContext(commandTarget, currentIps);
                Logger.Debug($"Discovered Data count : {discoveredJsonData?.Count}");
                Logger.Debug($"Current Cursor Positon count : {currentPos}");
                var discoverDataObject = GetInitialObjectOfDiscoveredData(commandTarget, lstOfIpsinRange, currentPos);
                // Progress is read before this slice's results are posted, so the summary reflects
                // earlier slices; on the last slice it is already marked Completed here.
                Dictionary<string, object> discoveryprogress = restService.GetDiscoveryProgress(config.PollerID);
                UpdateAssetDetailsForUI(discoveryprogress, discoverySummary, out bool isStopSignal, discoverDataObject.finalCall);
                foreach (string listOfItem in discoveredJsonData)
                {
                    // Each item must decode and parse as a JSON object; nothing here catches a
                    // parse failure, so one would leave StartDiscovery before the closing message
                    // and DNS cleanup.
                    string jsonString = listOfItem.GetJsonFromEncodedString();
                    Logger.Debug("JSON : " + jsonString);

                    JObject requestData = JObject.Parse(jsonString);
                    // Each record goes out with finalCall false, and the closing message is a
                    // separate post after the slice; a null addAssetInCmdb is sent as false.
                    requestData["networkScanData"] = JObject.FromObject(new
                    {
                        networkId = commandTarget.networkId,
                        scanPurpose = commandTarget.scanPurpose.ToLower(),
                        uuid = commandTarget.uuid,
                        finalCall = false,
                        addAssetInCmdb = commandTarget.addAssetInCmdb == true ? true : false,
                        origin = "poller"
                    });


                    var success = restService.DiscoverDataCMDB(requestData);

                    if (success == true)
                    {
                        discoveredAssets += 1;
                        // On the last slice this runs for every successful record, so the command
                        // status can be set to success several times.
                        if (discoverDataObject.finalCall == true)
                        {
                            restService.UpdateCommandStatus(config, commandId, "success");
                            DiscoveryCommonOperations.WriteCommandState(commandId, "Completed", totalDiscoveryFailedAssets, lastScanFailureReason);
                            Logger.Debug($"Data with CommandId : {commandId} Successfully uploaded to Server.");
                        }
                    }
                    else
                    {
                        failedDiscoveredAssets += 1;
                        Logger.Info("discover data request failed. adding command data to db.");



                        // The rejected request, networkScanData included, is stored with the
                        // command's identifiers and addAssetInCmdb as 1 or 0 for a later resend.
                        DiscoveryInfo info = new DiscoveryInfo();
                        info.jsondata = JsonConvert.SerializeObject(requestData);
                        info.commandid = commandId;
                        info.networkid = commandTarget.networkId;
                        info.uuid = commandTarget.uuid;
                        info.scanpurpose = commandTarget.scanPurpose;
                        info.addassetincmdb = commandTarget.addAssetInCmdb == true ? 1 : 0;


                        int row = Shared.dbManager.InsertIntoDiscoveryTable(info);

                        Logger.Info("command output data added to db. Command data will send to server in some time.");
                    }

                    // The stop flag was read before this loop, so when it is set only the first
                    // record of the slice is posted before the stop notice; if the slice produced
                    // no records, no notice is sent and the outer check still ends the run.
                    if (isStopSignal)
                    {
                        Logger.Debug("Stop Request Received hence stopping Discovery process.");
                        // The stop notice carries no CIs. It is forced final, as the other scans
                        // do, so the server can close the command. A rejected notice is queued,
                        // so the later send closes it.
                        discoverDataObject.ciList = new List<object>();
                        discoverDataObject.finalCall = true;

                        var isDiscoverySuccess = restService.DiscoverDataCompressed(discoverDataObject);
                        if (isDiscoverySuccess)
                        {
                            if (discoverDataObject.finalCall == true)
                            {
                                restService.UpdateCommandStatus(config, commandId, "success");
                                DiscoveryCommonOperations.WriteCommandState(commandId, "Completed", totalDiscoveryFailedAssets, lastScanFailureReason);
                                Logger.Debug($"Data with CommandId : {commandId} Successfully uploaded to Server.");
                            }
                        }
                        else
                        {
                            Shared.dbManager.InsertIntoDiscoveryTable(new DiscoveryInfo { jsondata = JsonConvert.SerializeObject(discoverDataObject), commandid = commandId,
                                networkid = commandTarget.networkId, uuid = commandTarget.uuid, scanpurpose = commandTarget.scanPurpose,
                                addassetincmdb = commandTarget.addAssetInCmdb == true ? 1 : 0 });
                        }

                        break;
                    }
                }

                // A stop ends the scan, not only this batch's results.
                if (isStopSignal)
                {
                    break;
                }

                // Reached only without a stop. The closing message carries networkScanData with
                // finalCall true and no records; if its post fails, nothing is queued and the
                // command status stays unchanged.
                if (discoverDataObject.finalCall)
                {
                    Shared.Logger?.Info("Sending final call data. ");
                    Dictionary<string, object> finalobject = new Dictionary<string, object>();
                    finalobject["networkScanData"] = JObject.FromObject(new
                    {
                        networkId = commandTarget.networkId,
                        scanPurpose = commandTarget.scanPurpose.ToLower(),
                        uuid = commandTarget.uuid,
                        finalCall = true,
                        addAssetInCmdb = commandTarget.addAssetInCmdb == true ? true : false,
                        origin = "poller"
                    });

                    if (restService.DiscoverDataCMDB(finalobject))
                    {
                        restService.UpdateCommandStatus(config, commandId, "success");
                        DiscoveryCommonOperations.WriteCommandState(commandId, "Completed", totalDiscoveryFailedAssets, lastScanFailureReason);
                        Logger.Debug($"Data with CommandId : {commandId} Successfully uploaded to Server.");
                    }

                    // Refreshes the summary once more after the closing message; the stop flag
                    // from this call is discarded.
                    Dictionary<string, object> finalDiscoveryProgress = restService.GetDiscoveryProgress(Shared.PollerId);
                    UpdateAssetDetailsForUI(finalDiscoveryProgress, discoverySummary, out bool _, discoverDataObject.finalCall);
                }
            }

            // Runs after a normal finish and after a stop, but not when an exception leaves the
            // loop.
            SysUtility.RemoveDNSEntry(Shared.PrimaryDNS, Shared.SecondaryDNS);
            Logger.Info($"Process completed for Command : {commandId}");
        }

        /// <summary>
        /// Returns the encoded result strings from the external process. If building the config or
        /// running the process throws, it returns an empty list; that includes a null
        /// network.authPreference.
        /// </summary>
        internal List<string> PrepareContext(ResolveCommandTarget commandTarget, List<string> batchedList, bool isWmiSSHCall = false)
        {
            List<string> output = new List<string>();
            try
            {
                PluginConfig pluginConfig = new PluginConfig();
                pluginConfig.DiscoveryContexts = new List<IDiscoveryContext>();
                // One NmapContext per address in the slice; only the address, the two scan flags
                // and the upper-cased authPreference are filled.
                pluginConfig.DiscoveryContexts.AddRange(batchedList.Select(x => new NmapContext
                {
                    ObjectIp = x,              
                    scanLinuxSoftwareData = commandTarget.scanLinuxSoftwareData,
                    enableVMDiscoveryOnHyperV = commandTarget.enableVMDiscoveryOnHyperV,
                    authPreference = commandTarget.network.authPreference.ToUpper()
                }));

                string configFileName = Common.CreateConfigFileForGo(pluginConfig);
                Logger.Info($"Calling Go Console with argument : {configFileName} to perform Discovery. ScanLinuxSoftwaredata : {commandTarget.scanLinuxSoftwareData}");
                output = Common.InvokeGoProcessAndWaitForOutput(configFileName, isWmiSSHCall);
                Logger.Info($"Go Application Completed task. result count : {output?.Count}");
            }
            catch (Exception e)
            {
                Logger.Error("error while invoking and getting result from discovery console.", e);
            }
            return output;
        }

        private DiscoveredDataToSend GetInitialObjectOfDiscoveredData(ResolveCommandTarget commandTarget, List<string> lstOfIpsinRange, int currentPos)
        {
            DiscoveredDataToSend discoverObject = new DiscoveredDataToSend();
            try
            {
                discoverObject.networkId = commandTarget.networkId;
                discoverObject.uuid = commandTarget.uuid;
                discoverObject.icmpUpdate = false;
                discoverObject.scanPurpose = commandTarget.scanPurpose;
                // nodesToBeScanned holds the full list, not the current slice.
                discoverObject.nodesToBeScanned = lstOfIpsinRange;
                discoverObject.addAssetInCmdb = commandTarget.addAssetInCmdb == true ? true : false;
                discoverObject.pollerId = Shared.PollerId;
                discoverObject.ciList = new List<object>();
                discoverObject.failedIpMap = new Dictionary<string, List<string>>();
                // With 250 entries, currentPos 300 sets finalCall, while 200 does not.
                if (currentPos >= lstOfIpsinRange.Count)
                {
                    discoverObject.finalCall = true;
                }
            }
            catch (Exception e)
            {
                // On an error the partly filled object is still returned.
                Logger.Error("Error while Getting Initial Object of Discovered Data.", e);
            }

            return discoverObject;
        }

        /// <summary>
        /// Returns the nmap file version or an empty string. It runs where nmap and uses the
        /// printed path. When nothing reaches standard output, it tries the Uninstall registry key,
        /// 32-bit view first, and on a hit adds the install folder to the machine PATH.
        /// </summary>
        public static string GetNmapVersion()
        {
            Process process_nmap = new Process();
            process_nmap.StartInfo.CreateNoWindow = true;
            process_nmap.StartInfo.UseShellExecute = false;

            process_nmap.StartInfo.Arguments = "nmap";
            process_nmap.StartInfo.FileName = "where";
            process_nmap.StartInfo.Verb = "runas";
            process_nmap.StartInfo.RedirectStandardError = true;
            process_nmap.StartInfo.RedirectStandardOutput = true;
            process_nmap.Start();
            process_nmap.WaitForExit();
            var path = process_nmap.StandardOutput.ReadToEnd().Trim();
            Logger.Info($"Nmap Found at '{path}'.");

            // If where prints several matches on separate lines, the text is not one path,
            // File.Exists fails and the method returns empty without trying the registry.
            if (!string.IsNullOrEmpty(path))
            {
                if(System.IO.File.Exists(path))
                {
                    FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(path);
                    Logger.Info($"Nmap Vesion : {myFileVersionInfo.FileVersion}");
                    return myFileVersionInfo.FileVersion;
                }
            }
            else
            {
                var regpath = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Nmap";
                var nmapversion1 = RegNmapVersion(regpath);
                Logger.Info($"Nmap Vesion : {nmapversion1}");
                if (!string.IsNullOrEmpty(nmapversion1))
                {
                    UpdateSystemPathVariable(regpath);
                    return nmapversion1;
                }

                regpath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Nmap";
                nmapversion1 = RegNmapVersion(regpath);
                Logger.Info($"Nmap Vesion : {nmapversion1}");
                if (!string.IsNullOrEmpty(nmapversion1))
                {
                    UpdateSystemPathVariable(regpath);
                    return nmapversion1;
                }
            }

            return "";
        }

        /// <summary>
        /// Picks the progress entry at totalCount - 1, e.g. totalCount 3 selects objectList[2]; a
        /// one-element list always uses its only entry. A missing key, bad cast, null input or
        /// out-of-range index is caught and logged, leaving isStopLocal false.
        /// </summary>
        private void UpdateAssetDetailsForUI(Dictionary<string, object> discoveryProgress, DiscoverySummary discoverySummary, out bool isStopLocal, bool finalCall)
        {
            isStopLocal = false;

            try
            {
                JArray objectList = (JArray)discoveryProgress["objectList"];
                int lastIndex = (int)(dynamic)discoveryProgress["totalCount"];
                if (objectList.Count == 1)
                {
                    lastIndex = 1;
                }
                JObject assetDetails = (JObject)objectList[lastIndex - 1];
                int discoveredAssets = (int)assetDetails["discoveredAssets"];
                int notDiscoveredAssets = (int)assetDetails["notDiscoveredAssets"];
                discoverySummary.DiscoveredAssets = discoveredAssets;
                discoverySummary.NotDiscoveredAssets = notDiscoveredAssets;
                discoverySummary.Status = finalCall ? "Completed" : "In Progress";

                // UpdateScanSummary sets the stop flag that StartDiscovery acts on.
                DiscoveryCommonOperations.UpdateScanSummary(discoverySummary, out isStopLocal, finalCall);
            }
            catch(Exception ex)
            {
                Shared.Logger?.Error("Error while updating Asset Details. " + ex.ToString());
            }
        }

        public static string GetPcapVersion()
        {
            // Looks for Packet.dll in the Windows system folder and returns its ProductVersion, or
            // an empty string when the file is absent.
            var filePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Packet.dll");
            if (System.IO.File.Exists(filePath))
            {
                FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(filePath);
                return myFileVersionInfo.ProductVersion;
            }
            return "";
        }

        /// <summary>
        /// Runs reg query &lt;key&gt; /v Displayversion and parses its text output; if the value
        /// name does not appear in standard output, it logs what it read and returns an empty
        /// string.
        /// </summary>
        private static string RegNmapVersion(string regpath)
        {
            Process process_nmap = new Process();
            process_nmap.StartInfo.CreateNoWindow = true;
            process_nmap.StartInfo.UseShellExecute = false;

            process_nmap.StartInfo.ArgumentList.Add("query");
            process_nmap.StartInfo.ArgumentList.Add(regpath);
            process_nmap.StartInfo.ArgumentList.Add("/v");
            process_nmap.StartInfo.ArgumentList.Add("Displayversion");
            process_nmap.StartInfo.FileName = "reg";
            process_nmap.StartInfo.Verb = "runas";
            process_nmap.StartInfo.RedirectStandardError = true;
            process_nmap.StartInfo.RedirectStandardOutput = true;
            process_nmap.Start();
            process_nmap.WaitForExit();
            var nmapversion = process_nmap.StandardOutput.ReadToEnd().Trim();

            // The value line reads name, type, data, e.g. DisplayVersion    REG_SZ    x.y;
            // splitting from the name on spaces gives three tokens, and the third is returned.
            // Data containing spaces yields only its first word.
            int ix = nmapversion.IndexOf("Displayversion", StringComparison.OrdinalIgnoreCase);
            if (ix > 0)
            {
                nmapversion = nmapversion.Substring(ix);
                string[] nmapversionarry = nmapversion.Split([' '], StringSplitOptions.RemoveEmptyEntries);
                if (nmapversionarry.Length > 2)
                {
                    return nmapversionarry[2].Trim();
                }
            }

            Logger.Info($"Registry nmap data '{nmapversion}'.");
            return "";
        }

        /// <summary>
        /// Same reg query parsing as RegNmapVersion for any value name; any exception is swallowed
        /// and an empty string returned.
        /// </summary>
        private static string RegNmapValue(string regpath, string keyname)
        {
            string value = string.Empty;
            try
            {
                Process process_nmap = new Process();
                process_nmap.StartInfo.CreateNoWindow = true;
                process_nmap.StartInfo.UseShellExecute = false;

                process_nmap.StartInfo.ArgumentList.Add("query");
                process_nmap.StartInfo.ArgumentList.Add(regpath);
                process_nmap.StartInfo.ArgumentList.Add("/v");
                process_nmap.StartInfo.ArgumentList.Add(keyname);
                process_nmap.StartInfo.FileName = "reg";
                process_nmap.StartInfo.Verb = "runas";
                process_nmap.StartInfo.RedirectStandardError = true;
                process_nmap.StartInfo.RedirectStandardOutput = true;
                process_nmap.Start();
                process_nmap.WaitForExit();
                var nmapversion = process_nmap.StandardOutput.ReadToEnd().Trim();

                int ix = nmapversion.IndexOf(keyname, StringComparison.OrdinalIgnoreCase);
                if (ix > 0)
                {
                    nmapversion = nmapversion.Substring(ix);
                    string[] nmapversionarry = nmapversion.Split([' '], StringSplitOptions.RemoveEmptyEntries);
                    if (nmapversionarry.Length > 2)
                    {
                        value = nmapversionarry[2].Trim();
                    }
                }
                Logger.Info($"Registry nmap data '{value}'.");
            }
            catch { }
            return value;
        }

        /// <summary>
        /// Appends the key's InstallLocation to the machine-level PATH if absent. Returns true when
        /// the folder is already listed or was added. Returns false when no location is found or an
        /// error is swallowed, such as lacking rights to write the machine variable.
        /// </summary>
        private static bool UpdateSystemPathVariable(string regpath)
        {
            bool result = false;
            try
            {
                var nmapPath = Convert.ToString(RegUtil.GetRegValueView(regpath, "InstallLocation"));
                if (string.IsNullOrEmpty(nmapPath))
                {
                    return result;
                }

                var target = EnvironmentVariableTarget.Machine;
                string pathEnvironmentVariableValue = Environment.GetEnvironmentVariable("PATH", target) ?? "";
                var pathEnvironmentVariables = pathEnvironmentVariableValue.Split([';'], StringSplitOptions.RemoveEmptyEntries).ToList();
                // Entries are compared ignoring case and trailing backslashes, so C:\Tools\Nmap\
                // matches c:\tools\nmap.
                if (!pathEnvironmentVariables.Any(p => String.Equals(p.TrimEnd('\\'), nmapPath.TrimEnd('\\'),
                       StringComparison.OrdinalIgnoreCase)))
                {
                    pathEnvironmentVariables.Add(nmapPath);
                    // Rejoining drops empty entries from the original value, such as those from a
                    // doubled semicolon.
                    string updatedPathEnvironmentVariable = string.Join(';', pathEnvironmentVariables);
                    // Only the stored machine value changes; this process's own PATH stays as it
                    // was, and the new full value is copied to Shared.NMAPPATH.
                    Environment.SetEnvironmentVariable("PATH", updatedPathEnvironmentVariable, target);
                    Logger.Info($"Nmap path : {nmapPath} added to System path variable");
                    Shared.NMAPPATH = updatedPathEnvironmentVariable;
                    result = true;
                }
                else
                {
                    Logger.Info($"Nmap path : {nmapPath} already in System path variable");
                    result = true;
                }
            }
            catch { }
            return result;
        }
    }
}
