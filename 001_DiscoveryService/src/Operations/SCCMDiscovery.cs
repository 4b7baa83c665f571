/*
 * Runs SCCM discovery in two separate ways. In the first, EnqueueRequest serializes requests to
 * JSON strings and queues them. The endless parameterless Discover takes them off the queue one at
 * a time, opens the SCCM database from the request's network settings and reads a resource id,
 * then closes the connection and pauses a minute. In the second, the command overload runs an
 * external Go scanner twice: a "sccmip" pass collects node addresses, which are posted as IP data
 * and used to seed a discovery summary. A "sccm" pass then collects CIs, sets aside hosts that
 * already exist, and uploads the rest; if the upload fails, the payload is stored locally.
 */
using DiscoveryService.DTO;
using DiscoveryService.Utils;
using log4net;
using Microsoft.Management.Infrastructure;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renci.SshNet;
using Renci.SshNet.Messages.Connection;
using RestSharp;
using System;
using System.Data;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.JavaScript;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using static log4net.Appender.RollingFileAppender;
using static System.Net.Mime.MediaTypeNames;

namespace DiscoveryService.Operations
{
    /// <summary>
    /// Holds one queue for the whole instance, so requests queued by EnqueueRequest are handled by
    /// the loop in Discover on the same object.
    /// </summary>
    internal class SCCMDiscovery
    {
        QueueManager<string> queueManager;
        /// <summary>
        /// Shared across loop iterations and replaced on each request that has network settings;
        /// the finally block closes whichever manager the field holds at that moment.
        /// </summary>
        Data.SCCMDbManager sccmDbManager;

        public SCCMDiscovery()
        {
            this.queueManager = new QueueManager<string>();
        }

        /// <summary>
        /// Returns true only after the object was serialized and queued; a failure in either step
        /// is logged and yields false, and nothing is queued.
        /// </summary>
        internal bool EnqueueRequest(object obj)
        {
            bool result = false;
            try
            {
                Shared.Logger.Info("Enqueing request data.");
                string json = JsonConvert.SerializeObject(obj);
                queueManager.Enqueue(json);
                result = true;
                Shared.Logger.Info("Request enqueued data.");
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while enqueing data.", ex);
            }
            return result;
        }

        // Start to dequeue data

        internal void Discover()
        {
            while (true)
            {
                bool result = false;
                string connectionString = "";
                Shared.Logger.Debug("Waiting for incoming request.");
                // The request is consumed here, before the try, so a request that later fails is
                // not put back on the queue.
                string jsonReq = queueManager.Dequeue();
                Shared.Logger.Debug("received request to perform sccm task.");
                try
                {
                    // A null or empty string does nothing here, but the loop still runs the
                    // finally block and the one-minute pause.
                    if (!string.IsNullOrEmpty(jsonReq))
                    {
                        var jsonObj = JsonConvert.DeserializeObject<ResolveCommandTarget>(jsonReq);

                        if (jsonObj?.network != null)
                        {
                            // Decrypts in place so that the connection string and the
                            // impersonation call both get the plaintext password.
                            jsonObj.network.password = CryptoUtil.DecryptStringAES(jsonObj.network.password);
                            var network = jsonObj.network;
                            Shared.Logger.Info("Received Incoming request of SCCM NETWORK SCAN.");
                            connectionString = GetConnectionString(network);
                            sccmDbManager = new(connectionString);
                            // The connection is opened once here with the plain connection string,
                            // then opened again below inside the impersonation callback with the
                            // network's user, domain and password.
                            sccmDbManager.OpenConnection();

                            Impersonator.ImpersonateValidUser(network.username, network.domainName, network.password, () =>
                            {
                                return sccmDbManager.OpenConnection();
                            });

                            // Convert.ToString turns a null id into an empty string; the value
                            // stays local to this iteration.
                            string resourceId = Convert.ToString(sccmDbManager.GetResourceId());
                        }
                    }
                }
                catch (Exception ex)
                {
                    // One bad request is logged and skipped; the loop goes on with the next one.
                    Shared.Logger.Error("Error while performing sccm task.", ex);
                }
                finally
                {
                    sccmDbManager?.CloseConnection();
                }
                // The pause follows every request, including failed or empty ones, so requests are
                // handled at most about one per minute.
                Thread.Sleep(TimeSpan.FromMinutes(1));
            }
        }

        /// <summary>
        /// The match is exact and case-sensitive: only "windows_authentication" selects the format
        /// with host, port and database alone; any other value, including null, uses the format
        /// that also takes username and password.
        /// </summary>
        private string GetConnectionString(Network network)
        {
            string connectionString = "";
            if (network.authenticationType == "windows_authentication")
            {
                connectionString = string.Format(SQLConstant.CONNECTION_STRING_WINDOWS, network.hostName, network.port, network.dbName);
            }
            else
            {
                connectionString = string.Format(SQLConstant.CONNECTION_STRING, network.hostName, network.port, network.dbName, network.username, network.password);
            }
            return connectionString;
        }


        /// <summary>
        /// Builds one discovery context from the command target, runs the scanner in two passes,
        /// and reports the result through restService and the command status. Any exception sends a
        /// closing payload instead.
        /// </summary>
        internal void Discover(ResolveCommandTarget commandTarget, RestService restService, Configuration config, int commandId, string commandWorkType)
        {
            try
            {
                var network = commandTarget.network;
                GoConfigObj goConfigObj = new GoConfigObj();
                goConfigObj.uuid = commandTarget.uuid;
                goConfigObj.networkId = commandTarget.networkId;
                goConfigObj.DiscoveryContexts = new();
                var discoveryContext = new DiscoveryContext();
                discoveryContext.uuid = commandTarget.uuid;
                discoveryContext.networkId = commandTarget.networkId;
                discoveryContext.pollerId = Shared.PollerId;
                // Both fields carry the same decrypted password, just as both username fields
                // below carry the same name.
                discoveryContext.credential = CryptoUtil.DecryptStringAES(network.password);
                discoveryContext.password = CryptoUtil.DecryptStringAES(network.password);

                discoveryContext.UserName = network.username;
                discoveryContext.username = network.username;

                discoveryContext.port = network.port;
                discoveryContext.dbname = network.dbName;

                discoveryContext.domainName = network.domainName;
                // The flag is passed to the scanner as the string "true" or "false", not as a
                // bool.
                discoveryContext.windowsAuthentication = network.authenticationType == "windows_authentication" ? "true" : "false";

                // The first pass uses type "sccmip"; the same config object is reused for the
                // second pass with only this type changed.
                discoveryContext.DiscoveryType = "sccmip";
                discoveryContext.ObjectIp = network.hostName;
                goConfigObj.DiscoveryContexts.Add(discoveryContext);

                // The argument built here is logged in full on the next line.
                string goArgument = Common.CreateConfigFileForGo(goConfigObj);
                Shared.Logger.Info($"Calling Go Console with argument : {goArgument} to perform Discovery.");
                var goResultsList = Common.InvokeGoProcessAndWaitForOutput(goArgument);
                Shared.Logger.Info($"Go Application Completed task. result count : {goResultsList.Count}");

                int count = 0;
                int totalCount = goResultsList.Count();
                IPDataInput ipData = new IPDataInput();
                ipData.networkId = commandTarget.networkId;
                ipData.uuid = commandTarget.uuid;
                ipData.nodesToBeScanned = null;
                ipData.icmpUpdate = false;
                ipData.scanPurpose = commandTarget.scanPurpose;
                ipData.addAssetInCmdb = commandTarget.addAssetInCmdb;
                ipData.pollerId = Shared.PollerId;

                int? totalRecords = 0;
                var sccmNodes = new List<SccmNode>();

                foreach (var item in goResultsList)
                {
                    #region Phase - 1
                    count++;
                    // Each result is Base64 text of UTF-8 JSON. Invalid Base64 throws a
                    // FormatException, which ends the scan in the catch block.
                    byte[] decodedBytes = Convert.FromBase64String(item);
                    string decodedString = Encoding.UTF8.GetString(decodedBytes);
                    var serverRoot = JsonConvert.DeserializeObject<IPDataSCCM>(decodedString);
                    // Adds each result's node count to the running total, e.g. results with 3 and
                    // 2 nodes give 5; the summary record below is seeded with this total. The
                    // node lists likewise gather the nodes of every result.
                    sccmNodes.AddRange(serverRoot?.sccmNodes ?? new List<SccmNode>());
                    // Both fields are reassigned on each result from the growing list, so after
                    // the loop they hold every node. For example, two results with two nodes each
                    // give four nodes and four addresses.
                    ipData.sccmNodesToBeScanned = sccmNodes;
                    ipData.nodesToBeScanned = sccmNodes.Select(x => x.ipAddress).ToList();
                    // totalRecords is an int?, so a result with no node list adds null and makes
                    // the total null. For example, 3 + null gives null, which GetValueOrDefault
                    // later turns into a summary total of 0.
                    totalRecords += serverRoot?.sccmNodes?.Count;
                    #endregion
                }
                // The IP data is posted even when the scanner returned nothing. In that case
                // nodesToBeScanned stays null and the SCCM node list is never set.
                ipData.sccmCall = true;
                restService.InsertIPData(ipData);

                // Insert DiscoverySummary Record
                DiscoverySummary discoverySummary;
                // The summary is created between the passes so that phase 2 can add its kept CIs
                // to it after the upload.
                DiscoveryCommonOperations.PrepareAndInsertSummary(commandTarget, out discoverySummary, totalRecords.GetValueOrDefault());

                #region Phase 2

                goConfigObj.DiscoveryContexts[0].DiscoveryType = "sccm";
                goArgument = Common.CreateConfigFileForGo(goConfigObj);

                Shared.Logger.Info($"Calling Go Console with argument : {goArgument} to perform Discovery.");
                goResultsList = Common.InvokeGoProcessAndWaitForOutput(goArgument);

                Shared.Logger.Info($"Go Application Completed task. result count : {goResultsList.Count}");
                count = 0;
                totalCount = goResultsList.Count();

                var discoveredData = new DiscoveredDataToSend();
                discoveredData.networkId = commandTarget.networkId;
                discoveredData.uuid = commandTarget.uuid;
                discoveredData.icmpUpdate = false;
                discoveredData.scanPurpose = commandTarget.scanPurpose;
                discoveredData.nodesToBeScanned = null;
                // Maps a null flag to false.
                discoveredData.addAssetInCmdb = commandTarget.addAssetInCmdb == true ? true : false;
                discoveredData.pollerId = Shared.PollerId;
                discoveredData.ciList = new List<object>();
                discoveredData.failedIpMap = new Dictionary<string, List<string>>();
                discoveredData.failedResourceIdMap = new Dictionary<string, List<string>>();
                discoveredData.sccmNodesToBeScanned = new List<SccmNode>();

                JObject? jsonCheck = null;
                string hostId= "";
                foreach (var item in goResultsList)
                {
                    count++;
                    byte[] decodedBytes = Convert.FromBase64String(item);
                    string decodedString = Encoding.UTF8.GetString(decodedBytes);
                    Shared.Logger.Debug($"JSON : " + decodedString);

                    // Each result is read twice: as a JObject for ipAddress, errors and type, and
                    // as a typed SCCMRoot for the node list and the CIs. A null root or a null
                    // ciList throws and lands in the catch block.
                    var jsonResult = JObject.Parse(decodedString);
                    var serverRoot = JsonConvert.DeserializeObject<SCCMRoot>(decodedString);

                    string ipAddress = Convert.ToString(jsonResult["ipAddress"]);
                    string error = Convert.ToString(jsonResult["errors"]);
                    var type = jsonResult["type"];

                    discoveredData.sccmNodesToBeScanned.AddRange(serverRoot.sccmNodesToBeScanned ?? new List<SccmNode>());
                    foreach (var ci in serverRoot.ciList)
                    {
                        // Reset per CI so that a match found for an earlier CI does not mark this
                        // one as existing.
                        hostId = "" ;
                        var discoverDataInput = new DiscoverDataInput();
                        // When the check is skipped, hostId stays empty and every CI of the result
                        // is kept.
                        if (IsCheckHostExist(commandTarget, commandWorkType))
                        {
                            discoverDataInput.ipAddress = ci.ipAddress;
                            discoverDataInput.hostName = ci.hostName;
                            discoverDataInput.macAddress = ci.macAddress;
                            discoverDataInput.uuid = ci.uuid;
                            discoverDataInput.serialNumber = "";
                            hostId = Common.CheckIfHostExistOrNot(discoverDataInput, restService);
                        }
                        
                        if (string.IsNullOrEmpty(hostId))
                        {
                            discoveredData.ciList.Add(ci);
                        }
                        else
                        {
                            // TryAdd keeps the first message for an address or resource id, so a
                            // duplicate is silently dropped. This branch is reached only after the
                            // existence check ran, because hostId stays empty otherwise. A CI
                            // without an address or resource id is recorded under the key it has.
                            if (discoverDataInput.ipAddress != null)
                                discoveredData.failedIpMap.TryAdd(discoverDataInput.ipAddress, new List<string> { "Host already exist with ID="+ hostId });
                            if (ci.resourceId != null)
                                discoveredData.failedResourceIdMap.TryAdd(ci.resourceId, new List<string> { "Host already exist with ID=" + hostId });
                        }
                    }
                    // A missing "errors" field gives an empty string and records nothing. A
                    // scanner error is filed under the result's address; if that address already
                    // has an entry, the error is dropped.
                    if (!string.IsNullOrEmpty(error))
                    {
                        discoveredData.failedIpMap.TryAdd(ipAddress, new List<string> { error });
                    }
                    jsonCheck = jsonResult;
                }
                // After the loop count equals totalCount, so the single upload carries finalCall
                // and sccmCall, also when the scanner returned no results.
                if (totalCount == count)
                {
                    discoveredData.finalCall = true;
                    discoveredData.sccmCall = true;
                }

                // On success the command is marked "success". Otherwise the serialized payload is
                // stored in the local discovery table with the command's metadata, and the command
                // is marked "failed".
                if (restService.DiscoverDataCompressed(discoveredData))
                {
                    restService.UpdateCommandStatus(config, commandId, "success");
                    Shared.Logger.Debug($"Data with CommandId : {commandId} Successfully uploaded to Server.");
                }
                else
                {
                    DiscoveryInfo discoveryInfo = new DiscoveryInfo();
                    discoveryInfo.jsondata = JsonConvert.SerializeObject(discoveredData);
                    discoveryInfo.commandid = commandId;
                    discoveryInfo.networkid = commandTarget.networkId;
                    discoveryInfo.uuid = commandTarget.uuid;
                    discoveryInfo.scanpurpose = commandTarget.scanPurpose;
                    // The nullable flag is stored as 1 when true and as 0 when false or null.
                    discoveryInfo.addassetincmdb = commandTarget.addAssetInCmdb == true ? 1 : 0;

                    int i = Shared.dbManager.InsertIntoDiscoveryTable(discoveryInfo);
                    restService.UpdateCommandStatus(config, commandId, "failed");
                }

                // Adds only the CIs kept for upload; hosts reported as already existing are not
                // counted.
                discoverySummary.DiscoveredAssets += discoveredData.ciList?.Count > 0 ? discoveredData.ciList.Count : 0;
                // After the loop finalCall is set, so on this path the summary ends as "Completed"
                // whether or not the upload succeeded.
                discoverySummary.Status = discoveredData.finalCall ? "Completed" : "In Progress";
                bool isStopRequested;
                DiscoveryCommonOperations.UpdateScanSummary(discoverySummary , out isStopRequested, discoveredData.finalCall);
                Shared.Logger.Info($"Process completed for Command : {commandId}");
                #endregion
            }
            catch (Exception ex)
            {
                // Sends a payload carrying the final and SCCM markers with the scan's network id
                // and uuid so that the scan is closed on the server; the summary is not updated
                // on this path.
                Shared.Logger.Error($"Error while perfroming sccm scan for commandId :{commandId}.", ex);
                // Only the two markers, networkId and uuid are set; every other field keeps its
                // default. This payload goes through DiscoverData, not the compressed call.
                var failedData = new DiscoveredDataToSend();
                failedData.finalCall = true;
                failedData.sccmCall = true;
                failedData.networkId = commandTarget.networkId;
                failedData.uuid = commandTarget.uuid;
                bool status = restService.DiscoverData(failedData);
                Shared.Logger.Info($"falied discovere data sent successfully : - status  {status}");
                // The command is marked failed even when the closing payload was accepted.
                restService.UpdateCommandStatus(config, commandId, "failed");
            }
        }

        /// <summary>
        /// Returns true only when the scan purpose is not "update_existing_asset" and the work type
        /// is neither "single_asset_scan" nor "scan_existing_asset". For example, a
        /// "single_asset_scan" returns false, so no existence lookup is made for its CIs.
        /// </summary>
        private bool IsCheckHostExist(ResolveCommandTarget commandTarget, string commandWorkType)
        {
            return commandTarget.scanPurpose != "update_existing_asset" && commandWorkType != "single_asset_scan" && commandWorkType != "scan_existing_asset";
        }
    }

}
