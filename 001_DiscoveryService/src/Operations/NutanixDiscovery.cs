/*
 * Runs a batched discovery over a list of target addresses and uploads the results batch by batch.
 * DiscoverUpdatedRefactored downloads the command file once, then slices the addresses into
 * fixed-size batches. Each batch goes to DiscoveryCommonOperations to run. The returned records
 * are sorted into discovered items and per-address failures and sent through RestService. A batch
 * that cannot be uploaded is stored in the local discovery table instead. After every batch the
 * scan summary is updated, and a stop request ends the loop with one last upload marked final.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using log4net;
using DiscoveryService;
using DiscoveryService.DTO;
using DiscoveryService.Extensions;

namespace DiscoveryService.Operations
{
    class NutanixDiscovery
    {
        private RestService restService;
        private ResolveCommandTarget commandTarget;
        private Configuration config;

        public NutanixDiscovery(RestService restService, ResolveCommandTarget commandTarget, Configuration configuration)
        {
            this.restService = restService;
            this.commandTarget = commandTarget;
            this.config = configuration;
        }

        /// <summary>
        /// Builds the empty payload for one batch from the command target's identifiers and the
        /// poller id; nodesToBeScanned gets the whole address list, not just the batch. currentPos
        /// is the cursor after this batch, so finalCall is set once it reaches the list length:
        /// with 250 addresses and a batch size of 100 the cursors are 100, 200 and 300, and only
        /// the third payload is final; with exactly 200 addresses the second one is.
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
                discoveredDataToSend.nodesToBeScanned = lstOfIpsinRange;
                // Any value other than true maps to false.
                discoveredDataToSend.addAssetInCmdb = commandTarget.addAssetInCmdb == true ? true : false;
                discoveredDataToSend.pollerId = Shared.PollerId;
                discoveredDataToSend.ciList = new List<object>();
                discoveredDataToSend.failedIpMap = new Dictionary<string, List<string>>();
                if(currentPos >= lstOfIpsinRange.Count)
                {
                    discoveredDataToSend.finalCall = true;
                }
            }
            catch (Exception ex)
            {
                // The object is created before the try, so even after an exception the caller gets
                // a non-null, partly filled payload.
                Shared.Logger.Error("Error while Getting Initial Object of Discovered Data.", ex);
            }
            return discoveredDataToSend;
        }

        /// <summary>
        /// Works through lstOfIpsinRange in batches of BATCH_SIZE and updates discoverySummary in
        /// place after each batch; a null list makes the loop condition false, so nothing is
        /// scanned or uploaded, though the command file is still downloaded.
        /// </summary>
        internal void DiscoverUpdatedRefactored(int commandId, string commandWorkType, List<string> lstOfIpsinRange, List<string> lstOfIps, DiscoverySummary discoverySummary)
        {
            int batchSize = Utils.BatchConfig.BATCH_SIZE;
            
            int pos = 0;
            List<string> result = new List<string>();

            int? discoveredAssetCount = 0;
            string stateMessage = "";
            
            Shared.Logger.Debug($"Total Machines To Scan : {lstOfIpsinRange?.Count}");

            var discoveryCommonOperations = new DiscoveryCommonOperations(commandTarget, restService);
            // Fetched once before any batch; every batch in the loop reuses this same
            // DiscoveryCommonOperations instance.
            discoveryCommonOperations.DownloadCommandFile();
            while (pos < lstOfIpsinRange?.Count)
            {
                // Skip and Take never overrun: the last batch is just shorter, e.g. 250 addresses
                // at size 100 give batches of 100, 100 and 50.
                var batchedList = lstOfIpsinRange.Skip(pos).Take(batchSize).ToList();

                Shared.Logger.Debug($"Total Machines to Scan in Current Batch : {batchedList?.Count}");
                batchedList = batchedList.ToList();
                // The cursor moves before the payload is built, so
                // GetInitialObjectOfDiscoveredData sees the position after this batch and can tell
                // whether it is the last one.
                pos = pos + batchSize;
                //processing
                result = discoveryCommonOperations.PrepareAndExecuteDiscoveryProcessRefactored(batchedList);

                Shared.Logger.Debug($"Discovered Data count : {result?.Count}");
                Shared.Logger.Debug($"Current Cursor Positon count : {pos}");

                DiscoveredDataToSend dataToSendFinally = GetInitialObjectOfDiscoveredData(commandTarget, lstOfIpsinRange, pos);

                // Each record is decoded to JSON and sorted: one with a type property becomes a
                // discovered item, one with a non-empty errors value becomes a failure for its
                // address, and one with neither is dropped.
                foreach (var data in result)
                {
                    string diData = data.GetJsonFromEncodedString();
                    Shared.Logger.Debug("JSON : " + diData);
                    JObject dJson = JObject.Parse(diData);
                    var ipAddress = dJson.GetValueFromJsonProperty("ipAddress");
                    var errors = dJson.GetValueFromJsonProperty("errors");
                    var type = dJson["type"];
                    DiscoverDataInput discoverDataInput = new DiscoverDataInput();
                    discoverDataInput.ipAddress = ipAddress;
                    discoverDataInput.hostName = dJson.GetValueFromJsonProperty("hostName");
                    discoverDataInput.macAddress = dJson.GetValueFromJsonProperty("macAddress");
                    discoverDataInput.uuid = dJson.GetValueFromJsonProperty("uuid");
                    discoverDataInput.serialNumber = dJson.GetValueFromJsonProperty("serialNumber");
                    discoverDataInput.biosSerialNumber = dJson.GetValueFromJsonProperty("biosSerialNumber");
                    var existingHostId = string.Empty;

                    if (string.IsNullOrEmpty(existingHostId))
                    {
                        if (type != null)
                        {
                            dataToSendFinally.ciList.Add(dJson);
                        }
                        else if (errors.IsNotEmpty())
                        {
                            // Credential failures and messages containing the retry marker are
                            // stored as the single error text.
                            if (errors == "error in credentials" || errors?.IndexOf("Retry-0 : Failed to") != -1)
                            {
                                // TryAdd keeps the first entry, so a later record for the same
                                // address in this batch does not replace it.
                                dataToSendFinally.failedIpMap.TryAdd(ipAddress, new List<string> { errors });
                            }
                            else
                            {
                                try
                                {
                                    // Otherwise the detailed errors are read as an array under a
                                    // property named by the address itself; a missing or empty
                                    // array falls back to a fixed reachability message, and a
                                    // value that is not an array throws on the cast and lands in
                                    // the catch with a generic message.
                                    var errorArray = (JArray)dJson[ipAddress];
                                    if (errorArray?.Count > 0)
                                    {
                                        dataToSendFinally.failedIpMap.TryAdd(ipAddress, (List<string>)errorArray.ToObject(typeof(List<string>)));
                                    }
                                    else
                                    {
                                        dataToSendFinally.failedIpMap.TryAdd(ipAddress, new List<string> { "Machine or port [5985, 5986] is not reachable", "Check endpoint, May be winrm is not applied" });
                                    }
                                }
                                catch
                                {
                                    dataToSendFinally.failedIpMap.TryAdd(ipAddress, new List<string> { "Error while connecting to Machine or Parsing Data." });
                                }

                            }
                        }
                    }
                    else
                    {
                        dataToSendFinally.failedIpMap.TryAdd(discoverDataInput.ipAddress, new List<string> { string.Format("Host already exist with ID={0}", existingHostId) });
                    }
                }
                // Only a successful upload of the final batch marks the command successful and
                // writes its Completed state; a successful non-final upload just moves on to the
                // next batch.
                if (restService.DiscoverDataCompressed(dataToSendFinally))
                {
                    if (dataToSendFinally.finalCall)
                    {
                        restService.UpdateCommandStatus(config, commandId, "success");
                        DiscoveryCommonOperations.WriteCommandState(commandId, "Completed", discoveredAssetCount, stateMessage);
                        Shared.Logger.Debug($"Data with CommandId : {commandId.ToString()} Successfully uploaded to Server.");
                    }
                }
                else
                {
                    Shared.Logger.Info("discover data request failed. adding command data to db.");
                    // A failed upload is serialized whole, finalCall flag included, and stored
                    // with the target's identifiers so it can be sent later.
                    DiscoveryInfo discoveryInfo = new DiscoveryInfo();
                    discoveryInfo.jsondata = Newtonsoft.Json.JsonConvert.SerializeObject(dataToSendFinally);
                    discoveryInfo.commandid = commandId;

                    discoveryInfo.networkid = commandTarget.networkId;
                    discoveryInfo.uuid = commandTarget.uuid;
                    discoveryInfo.scanpurpose = commandTarget.scanPurpose;
                    discoveryInfo.addassetincmdb = commandTarget.addAssetInCmdb == true ? 1 : 0;

                    int id = Shared.dbManager.InsertIntoDiscoveryTable(discoveryInfo);

                    Shared.Logger.Info("command output data added to db. Command data will send to server in some time.");
                }
                // Adds this batch's discovered items whether the upload succeeded or was queued.
                discoverySummary.DiscoveredAssets += dataToSendFinally.ciList?.Count > 0 ? dataToSendFinally.ciList.Count : 0;
                // Completed only on the final batch.
                discoverySummary.Status = dataToSendFinally.finalCall ? "Completed" : "In Progress";
                bool isStopped = false;
                // isStopped reports a stop request; it is checked only after this batch has
                // already been uploaded or queued.
                DiscoveryCommonOperations.UpdateScanSummary(discoverySummary, out isStopped, dataToSendFinally.finalCall);
                if (isStopped)
                {
                    Shared.Logger.Debug("Stop Request Received hence stopping Discovery process.");
                    // The stop upload clears ciList but keeps this batch's failedIpMap. If this
                    // upload fails, it is queued like a batch, so the later send closes the
                    // command; the loop ends either way.
                    dataToSendFinally.ciList = new List<object>();
                    dataToSendFinally.finalCall = true;
                    if (restService.DiscoverDataCompressed(dataToSendFinally))
                    {
                        if (dataToSendFinally.finalCall)
                        {
                            restService.UpdateCommandStatus(config, commandId, "success");
                            DiscoveryCommonOperations.WriteCommandState(commandId, "Completed", discoveredAssetCount, stateMessage);
                            Shared.Logger.Debug($"Data with CommandId : {commandId.ToString()} Successfully uploaded to Server.");
                        }
                    }
                    else
                    {
                        Shared.dbManager.InsertIntoDiscoveryTable(new DiscoveryInfo { jsondata = JsonConvert.SerializeObject(dataToSendFinally), commandid = commandId,
                            networkid = commandTarget.networkId, uuid = commandTarget.uuid, scanpurpose = commandTarget.scanPurpose,
                            addassetincmdb = commandTarget.addAssetInCmdb == true ? 1 : 0 });
                    }
                    // Leaves the batch loop even if addresses remain.
                    break;
                }
            }
        }

        /// <summary>
        /// Builds profiles only from credentials whose discoveryType is the literal vmware; the
        /// discoveryType argument just labels the profiles and does not change the filter.
        /// </summary>
        private List<DiscoveryCredentialProfile> GetCredentialProfilesRefactored(ResolveCommandTarget commandTarget, string discoveryType = "vmware")
        {
            List<DiscoveryCredentialProfile> discoveryCredentialProfiles = new List<DiscoveryCredentialProfile>();
            try
            {
                // A null credentialsList throws here and is caught below, giving an empty list.
                List<CredentialsList> credentialsList = commandTarget.credentialsList.Where(x => x.discoveryType == "vmware").ToList();

                foreach (var item in credentialsList)
                {
                    var credProfile = new DiscoveryCredentialProfile();
                    credProfile.id = item.id;
                    // A missing port defaults to 161.
                    credProfile.port = item == null || item.port == null ? "161" : item.port;
                    credProfile.username = item.userName;
                    // Each password is decrypted before it goes into the profile.
                    credProfile.password = Utils.CryptoUtil.DecryptStringAES(item.password);
                    credProfile.communityString = item.communityString;
                    credProfile.DiscoveryType = discoveryType;
                    discoveryCredentialProfiles.Add(credProfile);
                }
            }
            catch (Exception ex)
            {
                // An exception partway through leaves the profiles built so far in the returned
                // list.
                Shared.Logger.Error("Error while getting credential List for snmp : ", ex);
            }
            return discoveryCredentialProfiles;
        }
    }
}
