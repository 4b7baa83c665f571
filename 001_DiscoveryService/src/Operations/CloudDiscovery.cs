/*
 * Runs a discovery over an address list in batches. It downloads the command file once, hands each
 * batch to DiscoveryCommonOperations to run the discovery process, and sorts each returned JSON
 * line into either a discovered item or a list of failure messages for an address. Each batch is
 * uploaded on its own, and a refused upload is queued in the local database. The batch that moves
 * the cursor past the end is marked final, so its successful upload closes the command. After
 * every batch the scan summary is updated, and a stop request ends the loop with an empty final
 * payload. GetCredentialProfilesRefactored builds profiles with decrypted passwords from
 * credentials of type "vmware".
 */
using DiscoveryService.DTO;
using DiscoveryService.Extensions;
using DiscoveryService.Utils;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using System.Linq;

namespace DiscoveryService.Operations
{
    #region CloudDiscovery Class
    /// <summary>
    /// Keeps the rest service, command target and configuration it is built with. The same command
    /// target feeds DiscoveryCommonOperations and every payload.
    /// </summary>
    internal class CloudDiscovery
    {
        private RestService? restService;
        private ResolveCommandTarget commandTarget;
        private Configuration config;

        public CloudDiscovery(RestService restService, ResolveCommandTarget commandTarget, Configuration configuration)
        {
            this.restService = restService;
            this.commandTarget = commandTarget;
            config = configuration;
        }

        /// <summary>
        /// Marks a payload final once the cursor reaches or passes the list length. The cursor
        /// moves by whole batches, so the last batch usually overshoots: with 25 addresses and a
        /// batch size of 10 the cursor goes 10, 20, 30, and only the third payload is final. A null
        /// list throws on Count, and after logging the object comes back non-final.
        /// </summary>
        private DiscoveredDataToSend GetInitialObjectOfDiscoveredData(ResolveCommandTarget commandTarget, List<string> lstOfIpsinRange, int currentPos)
        {
            DiscoveredDataToSend discoveredDataToSend = new();
            try
            {
                discoveredDataToSend.networkId = commandTarget.networkId;
                discoveredDataToSend.uuid = commandTarget.uuid;
                discoveredDataToSend.icmpUpdate = false;
                discoveredDataToSend.scanPurpose = commandTarget.scanPurpose;
                discoveredDataToSend.nodesToBeScanned = lstOfIpsinRange;
                discoveredDataToSend.addAssetInCmdb = commandTarget.addAssetInCmdb.GetValueOrDefault() ? true : false;
                discoveredDataToSend.pollerId = Shared.PollerId;
                discoveredDataToSend.ciList = [];
                discoveredDataToSend.failedIpMap = [];
                if (currentPos >= lstOfIpsinRange.Count)
                {
                    discoveredDataToSend.finalCall = true;
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while Getting Initial Object of Discovered Data.", ex);
            }

            return discoveredDataToSend;
        }

        /// <summary>
        /// The loop only runs for a non-null, non-empty list. With no addresses there is no upload,
        /// no status update and no summary update after the command file download.
        /// </summary>
        internal void DiscoverUpdatedRefactored(int commandId, string commandWorkType, List<string> lstOfIpsinRange, List<string> lstOfIps, DiscoverySummary discoverySummary)
        {
            int batchSize = BatchConfig.BATCH_SIZE;
            int currentPos = 0;
            List<string> result = new();
            int? exitCode = 0;
            string errorMessage = "";
            Shared.Logger.Debug($"Total Machines To Scan : {lstOfIpsinRange?.Count}");
            DiscoveryCommonOperations discoveryCommonOperations = new DiscoveryCommonOperations(commandTarget, restService);
            // The command file is downloaded once, before any batch, and every later batch run
            // reuses it.
            discoveryCommonOperations.DownloadCommandFile();
            while (currentPos < lstOfIpsinRange?.Count)
            {
                // Take batch for the scanning
                var currentBatchIps = lstOfIpsinRange.Skip(currentPos).Take(batchSize).ToList();
                Shared.Logger.Debug($"Total Machines to Scan in Current Batch : {currentBatchIps?.Count}");

                currentBatchIps = currentBatchIps.ToList();
                // The cursor moves on by the full batch size even when the batch is shorter, which
                // is what lets the last batch reach the final threshold.
                currentPos += batchSize;
                result = discoveryCommonOperations.PrepareAndExecuteDiscoveryProcessRefactored(currentBatchIps);
                Shared.Logger.Debug($"Discovered Data count : {result?.Count}");
                Shared.Logger.Debug($"Current Cursor Positon count : {currentPos}");
                // upload result to server
                var discoveredData = GetInitialObjectOfDiscoveredData(commandTarget, lstOfIpsinRange, currentPos);

                foreach (var resultObject in result)
                {
                    string json = resultObject.GetJsonFromEncodedString();
                    Shared.Logger.Debug("JSON : " + json);
                    JObject jObject = JObject.Parse(json);
                    string? ipAddress = jObject.GetValueFromJsonProperty("ipAddress");
                    string? errors = jObject.GetValueFromJsonProperty("errors");
                    // The presence of a "type" property decides the outcome: such a line is added
                    // as-is to ciList, and a line without it is recorded as a failure only if it
                    // has an errors value.
                    var type = jObject["type"];
                    DiscoverDataInput discover_data = new DiscoverDataInput();
                    discover_data.ipAddress = ipAddress;
                    discover_data.hostName = jObject.GetValueFromJsonProperty("hostName");
                    discover_data.macAddress = jObject.GetValueFromJsonProperty("macAddress");
                    discover_data.uuid = jObject.GetValueFromJsonProperty("uuid");
                    discover_data.serialNumber = jObject.GetValueFromJsonProperty("serialNumber");
                    discover_data.biosSerialNumber = jObject.GetValueFromJsonProperty("biosSerialNumber");
                    string existingHostId = string.Empty;
                    if (string.IsNullOrEmpty(existingHostId))
                    {
                        if (type != null)
                        {
                            discoveredData.ciList.Add(jObject);
                        }
                        else if (errors.IsNotEmpty())
                        {
                            // A credential error, or an error text that contains "Retry-0 : Failed
                            // to", is stored as the only message for the address.
                            if (errors == "error in credentials" || (errors?.IndexOf("Retry-0 : Failed to") != -1))
                            {
                                // as of now no implementation to handle this error condition, it will populate failed status in discovery detail report
                                discoveredData.failedIpMap.TryAdd(ipAddress, new List<string> { errors });
                            }
                            else
                            {
                                try
                                {
                                    // Any other error expects a property named after the address
                                    // itself that holds an array of messages. If it is missing or
                                    // empty, two fixed reachability messages are used. Any
                                    // exception while reading it records one generic message
                                    // instead.
                                    JArray errorArray = (JArray)jObject[ipAddress];
                                    if (errorArray?.Count > 0)
                                    {
                                        discoveredData.failedIpMap.TryAdd(ipAddress, (List<string>)errorArray.ToObject(typeof(List<string>)));
                                    }
                                    else
                                    {
                                        discoveredData.failedIpMap.TryAdd(ipAddress, new List<string>() { "Machine or port [5985, 5986] is not reachable", "Check endpoint, May be winrm is not applied" });
                                    }
                                }
                                catch
                                {
                                    discoveredData.failedIpMap.TryAdd(ipAddress, new List<string>() { "Error while connecting to Machine or Parsing Data." });
                                }
                            }
                        }
                    }
                    else
                    {
                        discoveredData.failedIpMap.TryAdd(discover_data.ipAddress, new List<string>() { string.Format(@"Host already exist with ID={0}", existingHostId) });
                    }
                }

                // Only the final batch's successful upload closes the command. Earlier batches
                // that succeed change nothing on the server's command status.
                if (restService.DiscoverDataCompressed(discoveredData))
                {
                    if (discoveredData.finalCall)
                    {
                        restService.UpdateCommandStatus(config, commandId, "success");
                        DiscoveryCommonOperations.WriteCommandState(commandId, "Completed", exitCode, errorMessage);
                        Shared.Logger.Debug($"Data with CommandId : {commandId} Successfully uploaded to Server.");
                    }
                }
                else
                {
                    // A refused batch is stored as serialized JSON together with the command's
                    // identifying fields, and the loop goes on with the next batch.
                    Shared.Logger.Info("discover data request failed. adding command data to db.");
                    DiscoveryInfo discoveryInfo = new DiscoveryInfo();
                    discoveryInfo.jsondata = JsonConvert.SerializeObject(discoveredData);
                    discoveryInfo.commandid = commandId;
                    discoveryInfo.networkid = commandTarget.networkId;
                    discoveryInfo.uuid = commandTarget.uuid;
                    discoveryInfo.scanpurpose = commandTarget.scanPurpose;
                    discoveryInfo.addassetincmdb = commandTarget.addAssetInCmdb.GetValueOrDefault() ? 1 : 0;
                    int dataId = Shared.dbManager.InsertIntoDiscoveryTable(discoveryInfo);
                    Shared.Logger.Info("command output data added to db. Command data will send to server in some time.");
                }
                // Adds this batch's item count to the running total, for example 6 items add 6,
                // and a null or empty ciList adds nothing.
                discoverySummary.DiscoveredAssets += discoveredData.ciList?.Count > 0 ? discoveredData.ciList.Count : 0;
                discoverySummary.Status = discoveredData.finalCall ? "Completed" : "In Progress";
                // The summary is written as Completed or In Progress depending on finalCall, and
                // the call reports whether a stop was requested.
                DiscoveryCommonOperations.UpdateScanSummary(discoverySummary, out bool isScanStopRequest, discoveredData.finalCall);
                // On a stop, a final empty payload is sent and the remaining batches are skipped.
                // A rejected one is queued like a batch, so the later send closes the command.
                if (isScanStopRequest)
                {
                    Shared.Logger.Debug($"Stop Request Received hence stopping Discovery process.");
                    discoveredData.ciList = new List<object>();
                    discoveredData.finalCall = true;
                    if (restService.DiscoverDataCompressed(discoveredData))
                    {
                        if (discoveredData.finalCall)
                        {
                            restService.UpdateCommandStatus(config, commandId, "success");
                            DiscoveryCommonOperations.WriteCommandState(commandId, "Completed", exitCode, errorMessage);
                            Shared.Logger.Debug($"Data with CommandId : {commandId} Successfully uploaded to Server.");
                        }
                    }
                    else
                    {
                        Shared.dbManager.InsertIntoDiscoveryTable(new DiscoveryInfo { jsondata = JsonConvert.SerializeObject(discoveredData), commandid = commandId,
                            networkid = commandTarget.networkId, uuid = commandTarget.uuid, scanpurpose = commandTarget.scanPurpose,
                            addassetincmdb = commandTarget.addAssetInCmdb.GetValueOrDefault() ? 1 : 0 });
                    }
                    // Leaves the loop even if batches remain, so their addresses are never
                    // scanned.
                    break;
                }
            }
        }

        /// <summary>
        /// Selects credentials whose discoveryType is exactly "vmware", matched case-sensitively
        /// whatever value the discoveryType parameter has, and that parameter only sets
        /// DiscoveryType on each profile. The port falls back to "161" when the credential has
        /// none, and the password is decrypted with AES. Any exception, such as a null entry or a
        /// failed decryption, is logged, and the profiles built before it are returned: with three
        /// credentials whose second fails to decrypt, only the first is returned.
        /// </summary>
        private List<DiscoveryCredentialProfile> GetCredentialProfilesRefactored(ResolveCommandTarget commandTarget, string discoveryType = "vmware")
        {

            List<DiscoveryCredentialProfile> ctxList = new List<DiscoveryCredentialProfile>();

            try
            {

                var tmpCredList = commandTarget.credentialsList
                    .Where(x => x.discoveryType == "vmware").ToList();

                foreach (var cred in tmpCredList)
                {
                    DiscoveryCredentialProfile context = new DiscoveryCredentialProfile
                    {
                        id = cred.id,
                        port = cred == null || cred.port == null ? "161" : cred.port,
                        username = cred.userName,
                        password = CryptoUtil.DecryptStringAES(cred.password),
                        communityString = cred.communityString,
                        DiscoveryType = discoveryType
                    };
                    ctxList.Add(context);

                }

            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while getting credential List for snmp : ", ex);
            }

            return ctxList;
        }
    }
    #endregion
}
