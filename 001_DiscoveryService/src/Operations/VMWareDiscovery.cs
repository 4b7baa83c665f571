/*
 * Runs one discovery command over a list of IPs in batches and reports the results.
 * DiscoverUpdatedRefactored hands each batch to DiscoveryCommonOperations and decodes each
 * returned Base64 JSON record. A record goes into the payload's ciList when it has a type, or into
 * failedIpMap when it carries errors. Each batch's payload is sent compressed through RestService,
 * and a rejected payload is saved in the local discovery table for a later send. After each batch
 * the scan summary is updated; a stop request sends a final empty payload and ends the loop.
 * GetInitialObjectOfDiscoveredData builds each payload and decides when it is the final one.
 */
using DiscoveryService.DTO;
using DiscoveryService.Extensions;
using DiscoveryService.Utils;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DiscoveryService.Operations
{
    internal class VMWareDiscovery
    {

        /// <summary>
        /// Set once by the constructor. commandTarget supplies the network, uuid and scan purpose
        /// that are copied into every payload and into the stored fallback rows.
        /// </summary>
        RestService restService;
        ResolveCommandTarget commandTarget;
        Configuration config;
        public VMWareDiscovery(RestService restService, ResolveCommandTarget commandTarget,
            Configuration configuration)
        {
            this.restService = restService;
            this.commandTarget = commandTarget;
            this.config = configuration;
        }

        /// <summary>
        /// Builds an empty payload for one batch. currentPos is the index just past the batch, so
        /// the payload is marked final once that index reaches the end of the list. On an exception
        /// it logs and returns whatever was already filled in.
        /// </summary>
        private DiscoveredDataToSend GetInitialObjectOfDiscoveredData(ResolveCommandTarget commandTarget, List<string> lstOfIpsinRange, int currentPos)
        {

            DiscoveredDataToSend discoveredDataToSend = new DiscoveredDataToSend();
            try
            {
                discoveredDataToSend.networkId = commandTarget.networkId;
                discoveredDataToSend.uuid = commandTarget.uuid;
                discoveredDataToSend.icmpUpdate = false;
                discoveredDataToSend.scanPurpose = commandTarget.scanPurpose;
                // The whole range list goes out as nodesToBeScanned with every batch, not only the
                // current batch.
                discoveredDataToSend.nodesToBeScanned = lstOfIpsinRange;
                // Any value other than true becomes false.
                discoveredDataToSend.addAssetInCmdb = commandTarget.addAssetInCmdb == true ? true : false;
                discoveredDataToSend.pollerId = Shared.PollerId;
                discoveredDataToSend.ciList = new List<object>();
                discoveredDataToSend.failedIpMap = new Dictionary<string, List<string>>();
                // Example: 250 IPs with a batch size of 100 reach positions 100, 200 and 300;
                // finalCall is set only at 300, the first position that is at least 250.
                if (currentPos >= lstOfIpsinRange.Count)
                {
                    discoveredDataToSend.finalCall = true;
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while Getting Initial Object of Discovered Data.",ex);
            }
            return discoveredDataToSend;
        }

        /// <summary>
        /// Processes lstOfIpsinRange batch by batch until the end of the list or a stop request.
        /// The command's success is reported to the server and written to the command state only
        /// when a final payload is accepted.
        /// </summary>
        internal void DiscoverUpdatedRefactored(int commandId, string commandWorkType,
            List<string> lstOfIpsinRange, List<string> lstOfIps, DiscoverySummary discoverySummary
            )
        {
            int batchSize = BatchConfig.BATCH_SIZE;
            int currentStartIndex = 0;
            var lstDiscoveredInfos = new List<string>();
            int? hostId = 0;
            string hostName = "";

            Shared.Logger.Debug($"Total Machines To Scan : {lstOfIpsinRange?.Count}");
            DiscoveryCommonOperations discoveryCommonOperations = new
                DiscoveryCommonOperations(commandTarget, restService, null);
            // Called once, before the first batch and ahead of any discovery run.
            discoveryCommonOperations.DownloadCommandFile();

            // If lstOfIpsinRange is null the lifted comparison is false, so no batch runs and
            // nothing is sent; an empty list likewise sends nothing.
            while (currentStartIndex < lstOfIpsinRange?.Count)
            {
                // The last batch may be shorter than batchSize, because Take stops at the end of
                // the list.
                List<string> currentNodesToBeScanned = lstOfIpsinRange.Skip(currentStartIndex).Take(batchSize).ToList();
                Shared.Logger.Debug($"Total Machines to Scan in Current Batch : {currentNodesToBeScanned?.Count}");
                currentNodesToBeScanned = currentNodesToBeScanned.ToList<string>();

                // The index is advanced before the payload is built, which is what lets
                // GetInitialObjectOfDiscoveredData see that this batch is the last one.
                currentStartIndex += batchSize;

                lstDiscoveredInfos = discoveryCommonOperations.PrepareAndExecuteDiscoveryProcessRefactored(currentNodesToBeScanned, false);

                Shared.Logger.Debug($"Discovered Data count : {lstDiscoveredInfos?.Count}");
                Shared.Logger.Debug($"Current Cursor Positon count : {currentStartIndex}");
                DiscoveredDataToSend discoveredDataToSend = GetInitialObjectOfDiscoveredData(commandTarget, lstOfIpsinRange, currentStartIndex);

                foreach (var discoveredData in lstDiscoveredInfos)
                {
                    // Each result is Base64-encoded UTF-8 JSON. An invalid string or invalid JSON
                    // throws here and ends the whole call.
                    string discoveredDataJson = discoveredData.GetJsonFromEncodedString();
                    Shared.Logger.Debug("JSON : " + discoveredDataJson);
                    JObject jsonObject = JObject.Parse(discoveredDataJson);
                    string ipAddress = jsonObject.GetValueFromJsonProperty("ipAddress");
                    string jsonError = jsonObject.GetValueFromJsonProperty("errors");

                    // A record with a type property counts as a discovered asset. Without one, it
                    // is a failure only if errors is non-empty; otherwise it is dropped.
                    var type = jsonObject["type"];

                    DiscoverDataInput discoverDataInput = new DiscoverDataInput()
                    {
                        ipAddress = ipAddress,
                        hostName = jsonObject.GetValueFromJsonProperty("hostName"),
                        macAddress = jsonObject.GetValueFromJsonProperty("macAddress"),
                        uuid = jsonObject.GetValueFromJsonProperty("uuid"),
                        serialNumber = jsonObject.GetValueFromJsonProperty("serialNumber"),
                        biosSerialNumber = jsonObject.GetValueFromJsonProperty("biosSerialNumber")

                    };


                    string existingHostId = string.Empty;
                    if (string.IsNullOrEmpty(existingHostId))
                    {
                        if (type != null)
                        {
                            // Its Success Case
                            discoveredDataToSend.ciList.Add(jsonObject);
                        }
                        else if (jsonError.IsNotEmpty())
                        {
                            // Its Failure Case
                            if (jsonError == "error in credentials" || jsonError?.IndexOf("Retry-0 : Failed to") != -1)
                            {
                                // Credential errors, and errors containing the retry-failure text,
                                // are kept as a single message. TryAdd keeps the first entry if an
                                // IP repeats within the batch.
                                discoveredDataToSend.failedIpMap.TryAdd(ipAddress, new List<string>() { jsonError });
                            }
                            else
                            {
                                try
                                {
                                    // Any other error looks for a detail array stored under a
                                    // property named by the IP address itself. A property that is
                                    // not an array makes the cast throw, and the catch turns that
                                    // into a generic message; a missing property gives null and
                                    // falls to the reachability message.
                                    JArray arr = (JArray)jsonObject[ipAddress];

                                    if (arr?.Count > 0)
                                    {
                                        discoveredDataToSend.failedIpMap.TryAdd(ipAddress, (List<string>)arr.ToObject(typeof(List<string>)));
                                    }
                                    else
                                    {
                                        discoveredDataToSend.failedIpMap.TryAdd(ipAddress, new List<string>() { "Machine or port [5985, 5986] is not reachable", "Check endpoint, May be winrm is not applied" });
                                    }
                                }
                                catch
                                {
                                    discoveredDataToSend.failedIpMap.TryAdd(ipAddress, new List<string>() { "Error while connecting to Machine or Parsing Data." });
                                }
                            }
                        }
                    }
                    else
                    {
                        discoveredDataToSend.failedIpMap.TryAdd(discoverDataInput.ipAddress, new List<string>() { $"Host already exist with ID={existingHostId}" });
                    }

                }

                // The payload is sent after every batch, whether or not it holds any assets or
                // failures.
                if (restService.DiscoverDataCompressed(discoveredDataToSend))
                {
                    // Only the final batch's accepted payload marks the command successful;
                    // earlier accepted batches just continue.
                    if (discoveredDataToSend.finalCall)
                    {
                        restService.UpdateCommandStatus(config, commandId, "success");
                        DiscoveryCommonOperations.WriteCommandState(commandId, "Completed", hostId, hostName);
                        Shared.Logger.Debug($"Data with CommandId : {commandId} Successfully uploaded to Server.");
                    }

                }
                else
                {
                    // The rejected payload is stored whole, together with the command's
                    // identifiers, so it can be sent later.
                    Shared.Logger.Info("discover data request failed. adding command data to db.");
                    var discInfo = new DiscoveryInfo();
                    discInfo.jsondata = JsonConvert.SerializeObject(discoveredDataToSend);
                    discInfo.commandid = commandId;
                    discInfo.networkid = commandTarget.networkId;
                    discInfo.uuid = commandTarget.uuid;
                    discInfo.scanpurpose = commandTarget.scanPurpose;
                    discInfo.addassetincmdb = commandTarget.addAssetInCmdb == true ? 1 : 0;
                    var resp = Shared.dbManager.InsertIntoDiscoveryTable(discInfo);
                    Shared.Logger.Info("command output data added to db. Command data will send to server in some time.");
                }
                // Only successful records add to DiscoveredAssets; failures are not counted.
                discoverySummary.DiscoveredAssets += discoveredDataToSend.ciList?.Count > 0 ? discoveredDataToSend.ciList.Count : 0;
                discoverySummary.Status = discoveredDataToSend.finalCall ? "Completed" : "In Progress";
                // Besides saving the summary, this reports through stopOperation whether a stop
                // was requested.
                DiscoveryCommonOperations.UpdateScanSummary(discoverySummary, out bool stopOperation, discoveredDataToSend.finalCall);
                if (stopOperation)
                {
                    Shared.Logger.Debug("Stop Request Received hence stopping Discovery process.");
                    // ciList is cleared so already-sent assets are not sent again, and the payload
                    // is forced final so the server can close the command; a rejected one is stored
                    // for the later send.
                    discoveredDataToSend.ciList = new List<object>();
                    discoveredDataToSend.finalCall = true;
                    if (restService.DiscoverDataCompressed(discoveredDataToSend))
                    {
                        // finalCall was just forced to true, so an accepted payload completes the
                        // command here.
                        if (discoveredDataToSend.finalCall)
                        {
                            restService.UpdateCommandStatus(config, commandId, "success");
                            DiscoveryCommonOperations.WriteCommandState(commandId, "Completed", hostId, hostName);
                            Shared.Logger.Debug($"Data with CommandId : {commandId} Successfully uploaded to Server.");
                        }
                    }
                    else
                    {
                        Shared.dbManager.InsertIntoDiscoveryTable(new DiscoveryInfo { jsondata = JsonConvert.SerializeObject(discoveredDataToSend), commandid = commandId,
                            networkid = commandTarget.networkId, uuid = commandTarget.uuid, scanpurpose = commandTarget.scanPurpose,
                            addassetincmdb = commandTarget.addAssetInCmdb == true ? 1 : 0 });
                    }
                    // Ends the loop, so no further batches are scanned.
                    break;
                }
            }
        }



        /// <summary>
        /// Builds profiles from the command's credentials whose discoveryType is "vmware"; the
        /// discoveryType argument only labels the profiles. Passwords are decrypted. On any
        /// exception the error is logged and the profiles built so far are returned.
        /// </summary>
        private List<DiscoveryCredentialProfile> GetCredentialProfilesRefactored(ResolveCommandTarget commandTarget, string discoveryType = "vmware")
        {
            var credentialProfiles = new List<DiscoveryCredentialProfile>();
            try
            {
                var credList = commandTarget.credentialsList.Where(x => x.discoveryType == "vmware").ToList();
                foreach (var credential in credList)
                {
                    var credProfile = new DiscoveryCredentialProfile();
                    credProfile.id = credential.id;
                    // A missing port defaults to "161".
                    credProfile.port = credential == null || credential.port == null ? "161" : credential.port;
                    credProfile.username = credential?.userName;
                    credProfile.password = CryptoUtil.DecryptStringAES(credential?.password);
                    credProfile.communityString = credential?.communityString;
                    credProfile.DiscoveryType = discoveryType;
                    credentialProfiles.Add(credProfile);
                }

            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while getting credential List for snmp : ", ex);
            }
            return credentialProfiles;
        }

    }
}
