/*
 * Runs a two-stage discovery through an external Go process for one target taken from the network
 * host name. The first run, with type sccmip, returns base64 JSON node lists, which are gathered
 * and posted with InsertIPData. The same config object is then switched to type sccm and run
 * again. Each second-run result yields CI nodes: a node goes into ciList unless the host-exists
 * check finds a match, in which case it is recorded in the failed maps. The combined data goes out
 * in one DiscoverData call. The command is marked success, or on a failed upload the payload is
 * saved locally and marked failed. Any exception posts a bare final record and marks failure.
 */
using DiscoveryService.DTO;
using DiscoveryService.Extensions;
using DiscoveryService.Operations;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using static DiscoveryService.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.WebSockets;

namespace DiscoveryService.Discovery
{
    internal class SCCMDiscovery : IDiscovery
    {
        /// <summary>
        /// Results reach the server through RestServices; the returned object is always a fresh,
        /// empty DiscoveredDataToSend.
        /// </summary>
        public DiscoveredDataToSend DiscoverAssets(DiscoveryRequest discoveryRequest)
        {
            var responseData = new DiscoveredDataToSend();

            try
            {
                var network = discoveryRequest.CommandTarget.network;
                var configObject = new GoConfigObj(discoveryRequest);
                var discoveryContext = new DiscoveryContext(discoveryRequest);

                discoveryContext.DiscoveryType = "sccmip";
                discoveryContext.ObjectIp = network.hostName;
                configObject.DiscoveryContexts.Add(discoveryContext);
                // The config file path is the only argument the Go process receives; it answers
                // with a list of base64 strings, one per result.
                var filePath = Common.CreateConfigFileForGo(configObject);
                Logger.Info($"Calling Go Console with argument : {filePath} to perform Discovery.");

                var resultsFromGo = Common.InvokeGoProcessAndWaitForOutput(filePath, false);
                Logger.Info($"Go Application Completed task. result count : {resultsFromGo.Count}");
                var ind = 0;

                int sccmIpResultCount = resultsFromGo.Count;
                var discoveryIPData = new IPDataInput();
                discoveryIPData.networkId = discoveryRequest.CommandTarget.networkId;
                discoveryIPData.uuid = discoveryRequest.CommandTarget.uuid;
                discoveryIPData.icmpUpdate = false;
                discoveryIPData.scanPurpose = discoveryRequest.CommandTarget.scanPurpose;
                discoveryIPData.addAssetInCmdb = discoveryRequest.CommandTarget.addAssetInCmdb;
                discoveryIPData.pollerId = Shared.PollerId;
                var sccmNodes = new List<SccmNode>();
                for (int index = 0; index < sccmIpResultCount; index++)
                {
                    ind++;
                    // Each result is base64 of UTF-8 JSON; a malformed string makes decoding or
                    // deserialization throw, which ends the whole method in the catch block.
                    var base64EncodedBytes = Convert.FromBase64String(resultsFromGo[index]);
                    var base64DecodedString = Encoding.UTF8.GetString(base64EncodedBytes);
                    var sccmIpData = JsonConvert.DeserializeObject<IPDataSCCM>(base64DecodedString);
                    // sccmNodes accumulates over all results, and both fields below are reassigned
                    // to the running total each pass. So two results with 3 and 2 nodes leave 5
                    // nodes and 5 IPs. A null result or null node list adds nothing.
                    sccmNodes.AddRange(sccmIpData?.sccmNodes ?? new List<SccmNode>());
                    discoveryIPData.sccmNodesToBeScanned = sccmNodes;
                    discoveryIPData.nodesToBeScanned = sccmNodes.Select(x => x.ipAddress).ToList();

                }
                discoveryIPData.sccmCall = true;
                // The InsertIPData return value is not checked, so the second run proceeds
                // whatever it reports.
                discoveryRequest.RestServices.InsertIPData(discoveryIPData);
                // Only the type changes on the reused config object, so the second run targets the
                // same host name as the first.
                configObject.DiscoveryContexts[0].DiscoveryType = "sccm";
                filePath = Common.CreateConfigFileForGo(configObject);
                Logger.Info($"Calling Go Console with argument : {filePath} to perform Discovery.");
                resultsFromGo = Common.InvokeGoProcessAndWaitForOutput(filePath, false);
                Logger.Info($"Go Application Completed task. result count : {resultsFromGo.Count}");
                ind = 0;
                var total = resultsFromGo.Count;
                var discoveryData = new DiscoveredDataToSend();
                discoveryData.networkId = discoveryRequest.CommandTarget.networkId;
                discoveryData.uuid = discoveryRequest.CommandTarget.uuid;
                discoveryData.icmpUpdate = false;
                discoveryData.scanPurpose = discoveryRequest.CommandTarget.scanPurpose;
                discoveryData.addAssetInCmdb = discoveryRequest.CommandTarget.addAssetInCmdb ?? false;
                discoveryData.pollerId = Shared.PollerId;
                discoveryData.ciList = new List<object>();
                discoveryData.failedIpMap = new Dictionary<string, List<string>>();
                discoveryData.failedResourceIdMap = new Dictionary<string, List<string>>();
                discoveryData.sccmNodesToBeScanned = new List<SccmNode>();
                string errorString = "";

                foreach (var result in resultsFromGo)
                {
                    ind++;
                    var base64EncodedBytes = Convert.FromBase64String(result);
                    var base64DecodedString = Encoding.UTF8.GetString(base64EncodedBytes);
                    Logger.Debug("JSON : " + base64DecodedString);
                    // The JSON is read twice: as a JObject for the ipAddress and errors fields,
                    // and as SCCMRoot for the node lists. A missing key gives an empty string
                    // through Convert.ToString.
                    var jsonObjectRoot = JObject.Parse(base64DecodedString);
                    var sccmData = JsonConvert.DeserializeObject<SCCMRoot>(base64DecodedString);
                    var ip = Convert.ToString(jsonObjectRoot["ipAddress"]);
                    var sccmIPerrors = Convert.ToString(jsonObjectRoot["errors"]);
                    var type = jsonObjectRoot["type"];
                    // Nodes still to be scanned are appended across all second-run results; a null
                    // list adds nothing.
                    discoveryData.sccmNodesToBeScanned.AddRange(sccmData.sccmNodesToBeScanned ?? new List<SccmNode>());
                    var ciNodes = sccmData.ciList;
                    foreach (var node in ciNodes)
                    {
                        errorString = "";
                        var hostLookupData = new DiscoverDataInput();
                        // When the check is skipped, hostLookupData and errorString stay empty, so
                        // the node is always accepted into ciList.
                        if (IsCheckHostExist(discoveryRequest))
                        {
                            hostLookupData.ipAddress = node.ipAddress;
                            hostLookupData.hostName = node.hostName;
                            hostLookupData.macAddress = node.macAddress;
                            hostLookupData.uuid = node.uuid;
                            // A non-empty return is put into the failure message as the existing
                            // host's ID.
                            errorString = Common.CheckIfHostExistOrNot(hostLookupData, discoveryRequest.RestServices);
                        }

                        if (errorString.IsNotEmpty())
                        {
                            // TryAdd keeps the first message per key, so later duplicates of the
                            // same IP or resourceId add nothing. A node without an IP or a
                            // resourceId is recorded under the key it has.
                            if (hostLookupData.ipAddress != null)
                                discoveryData.failedIpMap.TryAdd(hostLookupData.ipAddress, new List<string>() { string.Format("Host already exist with ID={0}", errorString) });
                            if (node.resourceId != null)
                                discoveryData.failedResourceIdMap.TryAdd(node.resourceId, new List<string>() { string.Format("Host already exist with ID={0}", errorString) });
                        }
                        else
                        {
                            discoveryData.ciList.Add(node);
                        }
                    }

                    // The result-level error is stored under that result's ipAddress with TryAdd.
                    // If a node of the same result already put a host-exists message under that
                    // IP, the error text is dropped.
                    if (!string.IsNullOrEmpty(sccmIPerrors))
                    {
                        discoveryData.failedIpMap.TryAdd(ip, new List<string>() { sccmIPerrors });
                    }
                }
                // ind counts results from the second run, so after the loop it equals total and
                // the single upload carries both flags, also with zero results.
                if (total == ind)
                {
                    discoveryData.finalCall = true;
                    discoveryData.sccmCall = true;
                }
                if (discoveryRequest.RestServices.DiscoverData(discoveryData))
                {
                    discoveryRequest.RestServices.UpdateCommandStatus(discoveryRequest.Config, discoveryRequest.CommandId, "success");
                    Logger.Debug($"Data with CommandId : {discoveryRequest.CommandId} Successfully uploaded to Server.");
                }
                else
                {
                    // The upload failed: the whole payload is serialized to JSON and stored
                    // through Shared.dbManager with the command ID and target fields, and the
                    // command is marked failed.
                    DiscoveryInfo discoveryInfo = new DiscoveryInfo();
                    discoveryInfo.jsondata = Newtonsoft.Json.JsonConvert.SerializeObject(discoveryData);
                    discoveryInfo.commandid = discoveryRequest.CommandId;
                    discoveryInfo.networkid = discoveryRequest.CommandTarget.networkId;
                    discoveryInfo.uuid = discoveryRequest.CommandTarget.uuid;
                    discoveryInfo.scanpurpose = discoveryRequest.CommandTarget.scanPurpose;
                    // addAssetInCmdb is a nullable bool: true stores 1, while false or null stores
                    // 0.
                    discoveryInfo.addassetincmdb = (discoveryRequest.CommandTarget.addAssetInCmdb == true ? 1 : 0);
                    Shared.dbManager.InsertIntoDiscoveryTable(discoveryInfo);
                    discoveryRequest.RestServices.UpdateCommandStatus(discoveryRequest.Config, discoveryRequest.CommandId, "failed");
                }
                Logger.Info($"Process completed for Command : {discoveryRequest.CommandId}");
            }
            catch (Exception ex)
            {
                Logger.Error($"Error while perfroming sccm scan for commandId :{discoveryRequest.CommandId}.", ex);
                // This carries the final and sccm flags, networkId and uuid, but no CI data.
                var discoveryData = new DiscoveredDataToSend();
                discoveryData.finalCall = true;
                discoveryData.sccmCall = true;
                discoveryData.networkId = discoveryRequest.CommandTarget.networkId;
                discoveryData.uuid = discoveryRequest.CommandTarget.uuid;
                // The upload result is only logged; the status is set to failed either way.
                bool success = discoveryRequest.RestServices.DiscoverData(discoveryData);
                Logger.Info($"falied discovere data sent successfully : - status  {success}");
                discoveryRequest.RestServices.UpdateCommandStatus(discoveryRequest.Config, discoveryRequest.CommandId, "failed");
            }

            return responseData;
        }

        /// <summary>
        /// The host-exists lookup runs only when the scan purpose is not update_existing_asset and
        /// the work type is neither single_asset_scan nor scan_existing_asset. In those three cases
        /// every node is accepted.
        /// </summary>
        private bool IsCheckHostExist(DiscoveryRequest discoveryRequest)
        {
            return discoveryRequest.CommandTarget.scanPurpose != "update_existing_asset"
                      && discoveryRequest.CommandWorkType != "single_asset_scan"
                      && discoveryRequest.CommandWorkType != "scan_existing_asset";
        }
    }
}
