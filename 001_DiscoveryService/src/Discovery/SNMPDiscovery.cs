/*
 * Discovers devices over SNMP for a list of IPs using an external Go process. It first posts the
 * full IP list with InsertIPData, then a ping sweep (icmpUpdate true) through DiscoverData. It
 * then walks the list in batches of five, filling a shared config object with one snmp context per
 * IP and running the Go process once per batch. Each batch's base64 JSON results are split into
 * failures keyed by IP and accepted CIs. Accepted CIs get device type and vendor from
 * Shared.snmpMAPData, a resolved host name and an ARP-based MAC. Each batch is uploaded on its
 * own, the last with finalCall, and the command status is set after every batch. Any exception
 * posts a final failure record.
 */
using DiscoveryService.DTO;
using DiscoveryService.Extensions;
using DiscoveryService.Operations;
using DiscoveryService.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static DiscoveryService.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;

namespace DiscoveryService.Discovery
{
    internal class SNMPDiscovery : IDiscovery
    {
        /// <summary>
        /// Port used when no snmp credential supplies one.
        /// </summary>
        private const string PORT = "161";
        public DiscoveredDataToSend DiscoverAssets(DiscoveryRequest discoveryRequest)
        {
            var responseData = new DiscoveredDataToSend();
            try
            {
                Logger.Info("Starting SNMP Discovery.");
                var network = discoveryRequest.CommandTarget.network;
                // Only credentials typed snmp are kept, and only the first one's port is read
                // below.
                var snmpCredentials = discoveryRequest.CommandTarget.credentialsList.Where(x => x.type== "snmp").ToList();
                // Built once and reused: uuid and networkId stay fixed while DiscoveryContexts is
                // cleared and refilled for each batch.
                var configObject = new GoConfigObj();
                configObject.uuid = discoveryRequest.CommandTarget.uuid;
                configObject.networkId = discoveryRequest.CommandTarget.networkId;
                configObject.DiscoveryContexts = new List<DiscoveryContext>();

                //************ Send Ping discovery for all at once ************ 
                IPDataInput ipDataInp = new IPDataInput();
                ipDataInp.networkId = discoveryRequest.CommandTarget.networkId;
                ipDataInp.uuid = discoveryRequest.CommandTarget.uuid;
                ipDataInp.icmpUpdate = false;
                ipDataInp.scanPurpose = discoveryRequest.CommandTarget.scanPurpose;
                ipDataInp.addAssetInCmdb = discoveryRequest.CommandTarget.addAssetInCmdb;
                ipDataInp.pollerId = Shared.PollerId;
                ipDataInp.nodesToBeScanned = discoveryRequest.LstIPsToScan;
                // The results of this upload and the ping upload below are not checked; batching
                // runs regardless.
                discoveryRequest.RestServices.InsertIPData(ipDataInp);

                PingableAssetInput pingableAssetInput = new PingableAssetInput();
                pingableAssetInput.networkId = discoveryRequest.CommandTarget.networkId;
                pingableAssetInput.uuid = discoveryRequest.CommandTarget.uuid;
                pingableAssetInput.icmpUpdate = true;
                pingableAssetInput.scanPurpose = discoveryRequest.CommandTarget.scanPurpose;
                pingableAssetInput.addAssetInCmdb = discoveryRequest.CommandTarget.addAssetInCmdb;
                pingableAssetInput.pollerId = Shared.PollerId;
                pingableAssetInput.nodesToBeScanned = discoveryRequest.LstIPsToScan;
                // The sweep covers the whole list before any SNMP work, so pingable IPs are
                // reported even for hosts whose SNMP query later fails.
                pingableAssetInput.ciList = NetworkUtils.GetPingableIpsFromList(discoveryRequest.LstIPsToScan, "SnmpCI");
                discoveryRequest.RestServices.DiscoverData(pingableAssetInput);
                //************ End Ping discovery for all at once ************ 

                int batchSize = 5;
                // With an empty list the body never runs, so there is no batch upload, no
                // finalCall and no status update; only the two preliminary uploads go out.
                for (int startIndex = 0; startIndex < discoveryRequest.LstIPsToScan.Count; startIndex += batchSize)
                {
                    var batchIPToScan = discoveryRequest.LstIPsToScan.Skip(startIndex).Take(batchSize).ToList();
                    // Clearing is required because configObject is shared; without it each Go run
                    // would rescan the IPs of every earlier batch too.
                    configObject.DiscoveryContexts.Clear();
                    Logger.Debug($"Processing Discovery in Batch for {batchIPToScan} Machines.");

                    for (int index = 0; index < batchIPToScan.Count; index++)
                    {
                        var discoveryContext = new DiscoveryContext();
                        discoveryContext.uuid = discoveryRequest.CommandTarget.uuid;
                        discoveryContext.networkId = discoveryRequest.CommandTarget.networkId;
                        discoveryContext.pollerId = Shared.PollerId;
                        // The port comes from the first snmp credential when it exists and has a
                        // non-null port, else 161; every IP in the batch gets the same port.
                        discoveryContext.port = ((snmpCredentials == null || snmpCredentials.Count == 0 || snmpCredentials[0].port == null) ? PORT : snmpCredentials[0].port);
                        discoveryContext.DiscoveryType = "snmp";
                        discoveryContext.ObjectIp = batchIPToScan[index];
                        configObject.DiscoveryContexts.Add(discoveryContext);
                    }

                    var filePath = Common.CreateConfigFileForGo(configObject);
                    Logger.Info($"Calling Go Console with argument : {filePath} to perform Discovery.");

                    var resultsFromGo = Common.InvokeGoProcessAndWaitForOutput(filePath, false);
                    Logger.Info($"Go Application Completed task. result count : {resultsFromGo.Count}");
                    var index1 = 0;

                    var total = resultsFromGo.Count;
                    var discoveryData = new DiscoveredDataToSend();
                    discoveryData.networkId = discoveryRequest.CommandTarget.networkId;
                    discoveryData.uuid = discoveryRequest.CommandTarget.uuid;
                    discoveryData.icmpUpdate = false;
                    discoveryData.scanPurpose = discoveryRequest.CommandTarget.scanPurpose;
                    // nodesToBeScanned carries the whole IP list on every batch, not only the
                    // current five.
                    discoveryData.nodesToBeScanned = discoveryRequest.LstIPsToScan;
                    discoveryData.addAssetInCmdb = discoveryRequest.CommandTarget.addAssetInCmdb ?? false;
                    discoveryData.pollerId = Shared.PollerId; 
                    discoveryData.ciList = new List<object>();
                    discoveryData.failedIpMap = new Dictionary<string, List<string>>();
                    // With 12 IPs, only startIndex 10 satisfies 10 + 5 >= 12, so the last batch
                    // is sent with finalCall even when it has no results.
                    if (startIndex + batchSize >= discoveryRequest.LstIPsToScan.Count)
                    {
                        discoveryData.finalCall = true;
                    }
                    foreach (var result in resultsFromGo)
                    {
                        index1++;
                        var base64EncodedBytes = Convert.FromBase64String(result);
                        var base64DecodedString = Encoding.UTF8.GetString(base64EncodedBytes);
                        Logger.Debug("JSON OUTPUT : " + base64DecodedString);
                        var jsonObjectRoot = JObject.Parse(base64DecodedString);
                        var snmpData = JsonConvert.DeserializeObject<SNMPRoot>(base64DecodedString);
                        var errors = Convert.ToString(jsonObjectRoot["errors"]);
                        var ipAddress = Convert.ToString(jsonObjectRoot["ipAddress"]);
                        var type = jsonObjectRoot["type"];
                        // A result with no ciList adds no CIs, but its errors are still handled
                        // below.
                        foreach (var snmpCiData in snmpData.ciList ?? new List<CiListSNMP>())
                        {
                            string errorString = "";
                            var discoverDataInput = new DiscoverDataInput();
                            // When the check is skipped, errorString stays empty and the CI is
                            // always enriched and accepted.
                            if (IsCheckHostExist(discoveryRequest))
                            {
                                discoverDataInput.ipAddress = snmpCiData.ipAddress;
                                discoverDataInput.hostName = snmpCiData.hostName;
                                errorString = Common.CheckIfHostExistOrNot(discoverDataInput, discoveryRequest.RestServices);
                            }

                            if (errorString.IsNotEmpty())
                            {
                                // The host-exists check is the only path here, so
                                // discoverDataInput.ipAddress was just copied from the CI.
                                discoveryData.failedIpMap.TryAdd(discoverDataInput.ipAddress, new List<string> { string.Format("Host already exist with ID={0}", errorString) });
                            }
                            else
                            {
                                // Both lookups key on the CI's systemOid; an OID absent from the
                                // maps leaves type and vendor empty.
                                snmpCiData.snmpDeviceType = GetDeviceType(snmpCiData.systemOid);
                                snmpCiData.vendorName = GetVendorName(snmpCiData.systemOid);
                                // The host name from the result, used in the check above, is
                                // replaced with one resolved by SysUtility, and the MAC comes from
                                // an ARP lookup made from this machine.
                                snmpCiData.hostName = SysUtility.GetHostNameOfRemoteMachine(snmpCiData.ipAddress, "172.16.8.211", "172.16.10.1");
                                snmpCiData.macAddress = NetworkUtils.GetMacAddressUsingARP(snmpCiData.ipAddress);  
                                discoveryData.ciList.Add(snmpCiData);

                            }
                        }

                        // The Go error text is replaced by a fixed retry message naming the IP. It
                        // is added only when the IP has no entry yet, so a host-exists message for
                        // the same IP takes precedence over the connection error.
                        if (errors.IsNotEmpty() && !discoveryData.failedIpMap.ContainsKey(ipAddress))
                        {
                            errors = "snmp credential : Retry-0 : Failed to establish connection with " + ipAddress;
                            discoveryData.failedIpMap.Add(ipAddress, new List<string> { errors });
                        }
                    }

                    // Every batch updates the command status, so with several batches the status
                    // is set repeatedly and the last batch's outcome is the last status sent.
                    if (discoveryRequest.RestServices.DiscoverData(discoveryData))
                    {
                        discoveryRequest.RestServices.UpdateCommandStatus(discoveryRequest.Config, discoveryRequest.CommandId, "success");
                        Logger.Debug($"Data with CommandId : {discoveryRequest.CommandId} Successfully uploaded to Server.");
                    }
                    else
                    {
                        // The batch upload failed: its payload is serialized and stored through
                        // Shared.dbManager with the command and target fields. A null or false
                        // addAssetInCmdb is stored as 0.
                        DiscoveryInfo discoveryInfo = new DiscoveryInfo();
                        discoveryInfo.jsondata = Newtonsoft.Json.JsonConvert.SerializeObject(discoveryData);
                        discoveryInfo.commandid = discoveryRequest.CommandId;
                        discoveryInfo.networkid = discoveryRequest.CommandTarget.networkId;
                        discoveryInfo.uuid = discoveryRequest.CommandTarget.uuid;

                        discoveryInfo.scanpurpose = discoveryRequest.CommandTarget.scanPurpose;
                        discoveryInfo.addassetincmdb = (discoveryRequest.CommandTarget.addAssetInCmdb == true ? 1 : 0);

                        Shared.dbManager.InsertIntoDiscoveryTable(discoveryInfo);
                        discoveryRequest.RestServices.UpdateCommandStatus(discoveryRequest.Config, discoveryRequest.CommandId, "failed");
                    }
                    Logger.Debug($"Discovery Processed in Batch for {batchIPToScan} Machines.");
                }
                Logger.Info($"Process completed for Command : {discoveryRequest.CommandId}");
            }
            catch (Exception ex)
            {
                Logger.Error($"Error while performing SNMP Discovery. sending failed data to server.ERROR : ", ex);

                // This carries the IP list, finalCall, networkId and uuid, but no pollerId.
                var failedData = new DiscoveredDataToSend();
                failedData.finalCall = true;
                failedData.networkId = discoveryRequest.CommandTarget.networkId;
                failedData.uuid = discoveryRequest.CommandTarget.uuid;
                failedData.nodesToBeScanned = discoveryRequest.LstIPsToScan;
                // An exception in a later batch comes after earlier batches were already uploaded
                // with their own status, so this empty final record follows that batch data.
                bool success = discoveryRequest.RestServices.DiscoverData(failedData);
                Logger.Info($"falied discovere data sent successfully : - status  {success}");
                discoveryRequest.RestServices.UpdateCommandStatus(discoveryRequest.Config, discoveryRequest.CommandId, "failed");
            }

            return responseData;
        }

        /// <summary>
        /// Returns the vendor mapped to the OID, or an empty string when the map has no entry.
        /// </summary>
        private string GetVendorName(string systemOid)
        {
            if (Shared.snmpMAPData.vendorMap.ContainsKey(systemOid))
            {
                return Shared.snmpMAPData.vendorMap[systemOid];
            }
            return string.Empty;
        }
        /// <summary>
        /// Returns the mapped device type in lower case, so a mapped "Router" becomes "router", or
        /// an empty string when unmapped.
        /// </summary>
        private string GetDeviceType(string systemOid)
        {
            if (Shared.snmpMAPData.deviceTypeMap.ContainsKey(systemOid))
            {
                return Shared.snmpMAPData.deviceTypeMap[systemOid].ToLower();
            }
            return string.Empty;
        }

        /// <summary>
        /// The lookup runs only when the scan purpose is not update_existing_asset and the work
        /// type is neither single_asset_scan nor scan_existing_asset.
        /// </summary>
        private bool IsCheckHostExist(DiscoveryRequest discoveryRequest)
        {
            return discoveryRequest.CommandTarget.scanPurpose != "update_existing_asset"
                      && discoveryRequest.CommandWorkType != "single_asset_scan"
                      && discoveryRequest.CommandWorkType != "scan_existing_asset";
        }
    }
}
