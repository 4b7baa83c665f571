/*
 * Scans a list of IPs in batches by writing a config file for an external Go process, running it
 * and uploading the decoded results to the server. Unless the scan purpose is "scan_now_asset",
 * the full IP list and its pingable subset are reported before any batch runs. The WMI and
 * registry class lists are fetched once for "windows" and reused by every batch. Each batch runs
 * two Go processes: the first maps IPs to OS names over ssh, and the second uses that map to give
 * each IP either ssh or the other discovery types. Each batch's results become one payload; if its
 * upload fails, the payload goes to the local discovery table, and any exception ends the run with
 * a failed final payload and a "failed" command status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using DiscoveryService.DTO;
using DiscoveryService.Utils;
using static DiscoveryService.Shared;
using DiscoveryService.Operations;

namespace DiscoveryService.Discovery
{
    /// <summary>
    /// Has no fields, so every call works only from the request passed in and from the shared
    /// services it reaches through that request.
    /// </summary>
    public class CommonDiscovery : IDiscovery
    {
        /// <summary>
        /// Results reach the server through discoveryRequest.RestServices, one upload per batch.
        /// The returned object is the one created on the next line, and none of the later steps
        /// fill it. discoveryRequest.MapIpAndOS is overwritten on every batch.
        /// </summary>
        public DiscoveredDataToSend DiscoverAssets(DiscoveryRequest discoveryRequest)
        {

            DiscoveredDataToSend res = new DiscoveredDataToSend();
            try
            {

                // The IP report and the ping report run before batching, so the server receives
                // the node list and the reachable subset before any per-machine results arrive.
                if(discoveryRequest.CommandTarget.scanPurpose != "scan_now_asset")
                {
                    // Sends the whole list with icmpUpdate false. The pingable report below sends
                    // it again with icmpUpdate true.
                    IPDataInput pingInputObject = GetIpDataToSend(discoveryRequest.CommandTarget, discoveryRequest.LstIPsToScan);
                    discoveryRequest.RestServices.InsertIPData(pingInputObject);

                    // Get Pingable IPs from all discovered Ips
                    PingableAssetInput pingableAssetData = GetPingableAssetDataToSend(discoveryRequest.CommandTarget, discoveryRequest.LstIPsToScan);
                    discoveryRequest.RestServices.DiscoverDataCompressed(pingableAssetData);
                }
                

                // Example with a batch size of 50 and 120 IPs: the batches cover positions 0–49,
                // 50–99 and 100–119. index moves to 50, 100 and then 150, and only the third batch
                // is marked final because 150 >= 120.
                int batchSize = BatchConfig.BATCH_SIZE;
                int index = 0;

                // One fetch serves every batch. Both class lists come from the same response, and
                // the reference is dropped once they are extracted.
                var queryForCommand = discoveryRequest.RestServices.FetchQueryByOSType("windows");
                var wmiClasses = GetWmiClassesFromResponseData(queryForCommand);
                var regclasses = GetREGClassesFromResponseData(queryForCommand);
                queryForCommand = null;

                Logger.Debug("Total Machines To Scan : " + discoveryRequest.LstIPsToScan.Count);

                // An empty list skips the loop, so this method then uploads nothing and sets no
                // status. DiscoveryProcess handles that case before it chooses this class.
                while (index < discoveryRequest.LstIPsToScan.Count)
                {

                    List<string> batchedList = discoveryRequest.LstIPsToScan.Skip(index).Take(batchSize).ToList();

                    Logger.Debug("Total Machines to Scan in Current Batch : " + batchedList.Count);

                    // index is advanced before the final-batch test below, so that test checks
                    // whether this batch reaches the end of the list.
                    index = index + batchSize;
                    // Runs the OS probe for this batch only. An IP that appears in the resulting
                    // map is scanned only by ssh, and every other IP is scanned only by the
                    // non-ssh types.
                    discoveryRequest.MapIpAndOS = GetSSHDetailUsingGO(batchedList, discoveryRequest.CommandTarget);

                    List<string> collectorOutputs = PrepareAndExecuteDiscoveryProcess(discoveryRequest, batchedList,  wmiClasses, regclasses, discoveryRequest.MapIpAndOS);

                    // nodesToBeScanned carries the whole IP list, not only the current batch, in
                    // every batch's payload.
                    DiscoveredDataToSend objToSend = GetInitialObjectOfDiscoveredData(discoveryRequest.CommandTarget, discoveryRequest.LstIPsToScan);
                    // Marks the payload as the last one once index has passed the end of the
                    // list, also when the collector returned no entries.
                    if (index >= discoveryRequest.LstIPsToScan.Count)
                        objToSend.finalCall = true;
                    foreach (string e in collectorOutputs)
                    {
                        // Each collector entry is Base64 of UTF-8 JSON. One malformed entry throws
                        // into the outer catch, which ends the run, including any batches not yet
                        // processed, with a failed final upload and command status.
                        byte[] data = Convert.FromBase64String(e);
                        string decodedString = Encoding.UTF8.GetString(data);
                        Logger.Debug("JSON : " + decodedString);
                        JObject jsonObj = JObject.Parse(decodedString);
                        
                        // ip and err feed the failure map, and the presence of "type" marks the
                        // entry as a discovered CI.
                        string ip = Convert.ToString(jsonObj["ipAddress"]);
                        string err = Convert.ToString(jsonObj["errors"]);
                        var ciType = jsonObj["type"];

                        // These five identifiers are used only for the existing-host lookup below.
                        DiscoverDataInput hostLookupData = new DiscoverDataInput();
                        hostLookupData.ipAddress = Convert.ToString(jsonObj["ipAddress"]);
                        hostLookupData.hostName = Convert.ToString(jsonObj["hostName"]);
                        hostLookupData.macAddress = Convert.ToString(jsonObj["macAddress"]);
                        hostLookupData.uuid = Convert.ToString(jsonObj["uuid"]);
                        hostLookupData.serialNumber = Convert.ToString(jsonObj["serialNumber"]);

                        string id = string.Empty;
                        // For "single_asset_scan" and "scan_existing_asset" the lookup is skipped
                        // and id stays empty, so each entry goes to ciList or failedIpMap and is
                        // never reported as already existing.
                        if (discoveryRequest.CommandWorkType != "single_asset_scan" && discoveryRequest.CommandWorkType != "scan_existing_asset")
                            id = Common.CheckIfHostExistOrNot(hostLookupData, discoveryRequest.RestServices);

                        if (string.IsNullOrEmpty(id))
                        {
                            // An entry with a "type" is kept whole as a CI. An entry with neither
                            // "type" nor "errors" is dropped without any record.
                            if (ciType != null)
                            {
                                objToSend.ciList.Add(jsonObj);
                            }
                            else if (!(string.IsNullOrEmpty(err)))
                            {
                                // TryAdd keeps the first message recorded for an IP, so a later
                                // entry for the same IP is ignored.
                                if (err == "error in credentials")
                                    objToSend.failedIpMap.TryAdd(ip, new List<string> { err });
                                else
                                    objToSend.failedIpMap.TryAdd(ip, new List<string> { "Machine or port [5985, 5986] is not reachable", "Check endpoint, May be winrm is not applied" });
                            }
                        }
                        else
                        {
                            // The host is reported as a failure that carries the ID it already
                            // has, and its data is not added to ciList.
                            objToSend.failedIpMap.TryAdd(hostLookupData.ipAddress, new List<string> { string.Format("Host already exist with ID={0}", id) });
                        }


                    }

                    // Only the final batch sets the command status, and only when its upload
                    // succeeds. A stored fallback payload sets no status here.
                    if (discoveryRequest.RestServices.DiscoverData(objToSend))
                    {
                        if (objToSend.finalCall)
                        {
                            discoveryRequest.RestServices.UpdateCommandStatus(discoveryRequest.Config, discoveryRequest.CommandId, "success");
                            Logger.Debug($"Data with CommandId : {discoveryRequest.CommandId} Successfully uploaded to Server.");
                        }
                        
                    }
                    else
                    {
                        Logger.Info("discover data request failed. adding command data to db.");
                        // Stores the serialized payload together with the command ID, network,
                        // uuid and scan purpose. addAssetInCmdb is stored as 1 or 0.
                        DiscoveryInfo discoveryInfo = new DiscoveryInfo
                        {
                            jsondata = JsonConvert.SerializeObject(objToSend),
                            commandid = discoveryRequest.CommandId,
                            networkid = discoveryRequest.CommandTarget.networkId,
                            uuid = discoveryRequest.CommandTarget.uuid,
                            scanpurpose = discoveryRequest.CommandTarget.scanPurpose,
                            addassetincmdb = discoveryRequest.CommandTarget.addAssetInCmdb == true ? 1 : 0
                        };
                        dbManager.InsertIntoDiscoveryTable(discoveryInfo);
                        Logger.Info("command output data added to db. Command data will send to server in some time.");
                    }

                }
            }
            catch (Exception ex)
            {
                // The failed payload carries only networkId, uuid, the full node list and
                // finalCall, and is sent whatever batches were already uploaded. Both calls in
                // this block are outside any try.
                Logger.Error($"Error while performing Discovery. sending failed data to server.ERROR : ", ex);
                var failedData = new DiscoveredDataToSend();
                failedData.finalCall = true;
                failedData.networkId = discoveryRequest.CommandTarget.networkId;
                failedData.uuid = discoveryRequest.CommandTarget.uuid;
                failedData.nodesToBeScanned = discoveryRequest.LstIPsToScan;
                discoveryRequest.RestServices.DiscoverData(failedData);
                discoveryRequest.RestServices.UpdateCommandStatus(discoveryRequest.Config, discoveryRequest.CommandId, "failed");
            }


            return res;
        }

        /// <summary>
        /// Builds the reachable-node report: the full list goes in nodesToBeScanned, and
        /// NetworkUtils chooses the ciList entries from that same list.
        /// </summary>
        private PingableAssetInput GetPingableAssetDataToSend(ResolveCommandTarget commandTarget, List<string> lstOfIpsinRange)
        {
            PingableAssetInput res = new PingableAssetInput();
            res.networkId = commandTarget.networkId;
            res.uuid = commandTarget.uuid;
            res.icmpUpdate = true;
            res.scanPurpose = commandTarget.scanPurpose;
            res.addAssetInCmdb = commandTarget.addAssetInCmdb;
            res.pollerId = Shared.PollerId;
            res.nodesToBeScanned = lstOfIpsinRange;
            res.ciList = NetworkUtils.GetPingableIpsFromList(lstOfIpsinRange, "WindowsCI");
            return res;
        }


        /// <summary>
        /// Same identifying fields as the pingable report, with the full range as nodes, icmpUpdate
        /// false and no ciList.
        /// </summary>
        private IPDataInput GetIpDataToSend(ResolveCommandTarget commandTarget, List<string> lstOfIpsinRange)
        {
            IPDataInput res = new IPDataInput();
            res.networkId = commandTarget.networkId;
            res.uuid = commandTarget.uuid;
            res.nodesToBeScanned = lstOfIpsinRange;
            res.icmpUpdate = false;
            res.scanPurpose = commandTarget.scanPurpose;
            res.addAssetInCmdb = commandTarget.addAssetInCmdb;
            res.pollerId = Shared.PollerId;
            return res;
        }

        /// <summary>
        /// Flattens the wmi lists of all query entries into one list, keeping their order: entries
        /// holding [A, B] and [C] give [A, B, C]. Entries with a null or empty wmi list are
        /// skipped. The filter runs outside the try, so a null queryData throws to the caller.
        /// </summary>
        private List<Wmi> GetWmiClassesFromResponseData(List<QueryData> queryData)
        {
            List<List<Wmi>> wmiClasses = queryData.Where(x => x.wmi != null && x.wmi.Count > 0).Select(y => y.wmi).ToList();
            List<Wmi> res = new List<Wmi>();
            try
            {
                foreach (List<Wmi> wmi in wmiClasses)
                {
                    foreach (Wmi wmiObj in wmi)
                    {
                        res.Add(wmiObj);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error while Getting ", ex);
            }

            return res;
        }


        /// <summary>
        /// Same flattening as the WMI list above, applied to each entry's reg list.
        /// </summary>
        private List<Reg> GetREGClassesFromResponseData(List<QueryData> queryData)
        {
            List<List<Reg>> regClasses = queryData.Where(x => x.reg != null && x.reg.Count > 0).Select(y => y.reg).ToList();

            List<Reg> res = new List<Reg>();

            try
            {
                foreach (List<Reg> reg in regClasses)
                {
                    foreach (Reg regObj in reg)
                    {
                        res.Add(regObj);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error while Getting ", ex);
            }

            return res;
        }

        /// <summary>
        /// ciList and failedIpMap start empty, so the batch loop can add to them without null
        /// checks.
        /// </summary>
        private DiscoveredDataToSend GetInitialObjectOfDiscoveredData(ResolveCommandTarget commandTarget, List<string> lstOfIpsinRange)
        {
            DiscoveredDataToSend res = new DiscoveredDataToSend();
            res.networkId = commandTarget.networkId;
            res.uuid = commandTarget.uuid;
            res.icmpUpdate = false;
            res.scanPurpose = commandTarget.scanPurpose;
            res.nodesToBeScanned = lstOfIpsinRange;
            res.addAssetInCmdb = commandTarget.addAssetInCmdb == true ? true : false;
            res.pollerId = Shared.PollerId;
            res.ciList = new List<Object>();
            res.failedIpMap = new Dictionary<string, List<string>>();
            return res;
        }

        /// <summary>
        /// Adds one context for each pairing of a discovery type that has credentials with an IP
        /// routed to that type. All contexts go into a single config file, so each batch takes one
        /// Go run.
        /// </summary>
        private List<string> PrepareAndExecuteDiscoveryProcess(DiscoveryRequest discoveryRequest, List<string> batchedList, List<Wmi> wmiClasses, List<Reg> regclasses, Dictionary<string, string> dicMapIpOs)
        {
            List<string> res = new List<string>();
            GoConfigObj config = new GoConfigObj();
            config.DiscoveryContexts = new List<DiscoveryContext>();

            foreach (var discoveryType in DiscoveryType.discoveryTypeList)
            {
                List<CredentialsList> credentialslistfordiscoverytype = new List<CredentialsList>();
                // A discovery type with no matching credential adds no context for any IP in the
                // batch.
                credentialslistfordiscoverytype = discoveryRequest.CommandTarget.credentialsList.Where(x => x.discoveryType == discoveryType).ToList();
                Logger.Debug($"Credential Count for Discovery Type : {discoveryType} :{credentialslistfordiscoverytype?.Count}");
                if (credentialslistfordiscoverytype?.Count > 0)
                {
                    Logger.Debug($"Machine Count [in Batch] for Discovery Type : {discoveryType} :{batchedList?.Count}");
                    foreach (string ip in batchedList)
                    {
                        if (dicMapIpOs.ContainsKey(ip) && discoveryType != "ssh")
                        {
                            continue;
                        }
                        else if (discoveryType == "ssh" && !dicMapIpOs.ContainsKey(ip))
                        {
                            continue;
                        }
                        DiscoveryContext context = new DiscoveryContext();
                        context.DiscoveryCredentialProfiles = new List<DiscoveryCredentialProfile>();

                        context.credential = "x";
                        context.UserName = "x";
                        context.port = 0;
                        context.DiscoveryType = discoveryType;
                        context.ObjectIp = ip;
                        if (discoveryType == "ssh")
                        {
                            if (dicMapIpOs.ContainsKey(ip))
                            {
                                // The OS name is normalized by GetOsName, for example "Ubuntu"
                                // becomes "unix_ubuntu", and the server is asked for that OS's
                                // Linux commands. This means one REST call for each ssh IP.
                                string OS = GetOsName(dicMapIpOs[ip]);
                                List<LinuxCommand> linuxCommands = discoveryRequest.RestServices.FetchQueryForLinux(OS);
                                context.commands = linuxCommands;
                                context.osName = OS;
                                context.scanLinuxSoftwareData = discoveryRequest.CommandTarget.scanLinuxSoftwareData;
                            }
                        }
                        else if (discoveryType == "wmi")
                        {
                            // Only wmi contexts carry the WMI and registry class lists. Other
                            // non-ssh types get neither.
                            context.classes = wmiClasses;
                            context.regclasses = regclasses;
                        }

                        context.enableVMDiscoveryOnHyperV = discoveryRequest.CommandTarget.enableVMDiscoveryOnHyperV;

                        // Every credential of this type becomes a profile for this IP, in list
                        // order.
                        context.DiscoveryCredentialProfiles = GetCredentialProfiles(credentialslistfordiscoverytype, ip);
                        config.DiscoveryContexts.Add(context);
                        Logger.Debug($"machine {ip} added for {discoveryType} discovery type.");
                    }
                }
            }

            // The call waits for the Go process to finish. Its outputs are the Base64 entries that
            // the batch loop decodes.
            String configFilePath = Common.CreateConfigFileForGo(config);
            Logger.Info($"Calling Go Console with argument : {configFilePath} to perform Discovery.");
            res = Common.InvokeGoProcessAndWaitForOutput(configFilePath, false);
            Logger.Info($"Go Application Completed task. result count : {res.Count}");
            return res;
        }

        /// <summary>
        /// Returns an empty map when there is no ssh credential or when an exception occurs. Every
        /// caller then treats each IP as a non-ssh target.
        /// </summary>
        private Dictionary<string, string> GetSSHDetailUsingGO(List<string> batchedList, ResolveCommandTarget commandTarget)
        {
            Dictionary<string, string> ipOsMap = new Dictionary<string, string>();
            try
            {
                string discoveryType = "ssh";
                List<CredentialsList> credentialslistfordiscoverytype = commandTarget.credentialsList?.Where(x => x.discoveryType == discoveryType).ToList();
                Logger.Debug($"{discoveryType} Credential List : {credentialslistfordiscoverytype?.Count}");
                if (credentialslistfordiscoverytype?.Count > 0)
                {
                    GoConfigObj config = new GoConfigObj();
                    config.DiscoveryContexts = new List<DiscoveryContext>();

                    foreach (var ip in batchedList)
                    {
                        DiscoveryContext context = new DiscoveryContext();
                        context.DiscoveryCredentialProfiles = new List<DiscoveryCredentialProfile>();

                        context.credential = "t";
                        context.UserName = "t";
                        context.port = 0;
                        // "sshosname" asks the Go process only for the OS data of each IP, not for
                        // full discovery.
                        context.DiscoveryType = $"sshosname";
                        context.ObjectIp = ip;
                        context.DiscoveryCredentialProfiles = GetCredentialProfiles(credentialslistfordiscoverytype, ip);
                        config.DiscoveryContexts.Add(context);
                        Logger.Debug($"machine {ip} added for {$"sshosname"} discovery type.");
                    }

                    String configFilePath = Common.CreateConfigFileForGo(config);
                    List<string> outputs = Common.InvokeGoProcessAndWaitForOutput(configFilePath, false);


                    // Each output is Base64 of JSON. osdata.NAME becomes the value and ipAddress
                    // becomes the key. An entry with no NAME is skipped, the first entry wins for
                    // each IP, and a malformed entry is ignored by the inner catch.
                    foreach (string e in outputs)
                    {
                        try
                        {
                            if (!(string.IsNullOrEmpty(e)))
                            {
                                byte[] data = Convert.FromBase64String(e);
                                string decodedString = Encoding.UTF8.GetString(data);
                                string key = "";
                                string value = "";
                                JObject outputJson = JObject.Parse(decodedString);
                                if (!(outputJson["osdata"] is null))
                                {
                                    value = Convert.ToString(outputJson["osdata"]["NAME"]);
                                }
                                if (!(outputJson["ipAddress"] is null))
                                {
                                    key = Convert.ToString(outputJson["ipAddress"]);
                                }
                                if (!(ipOsMap.ContainsKey(key)) && (!(string.IsNullOrEmpty(value))))
                                    ipOsMap.TryAdd(key, value);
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
                Logger.Error($"error while getting configuration details from ssh.", ex);
            }

            return ipOsMap;
        }


        /// <summary>
        /// Decrypts each stored password with CryptoUtil.DecryptStringAES and builds one profile
        /// per credential, all tied to the same IP.
        /// </summary>
        private List<DiscoveryCredentialProfile> GetCredentialProfiles(List<CredentialsList> credentialsList, string ip)
        {
            List<DiscoveryCredentialProfile> discoveryCredentialProfileList = new List<DiscoveryCredentialProfile>();
            foreach (CredentialsList credential in credentialsList)
            {
                DiscoveryCredentialProfile discoveryCredentialProfile = new DiscoveryCredentialProfile();
                discoveryCredentialProfile.ObjectIp = ip;
                discoveryCredentialProfile.username = credential.userName;
                discoveryCredentialProfile.password = CryptoUtil.DecryptStringAES(credential.password);
                discoveryCredentialProfile.port = credential.port;
                discoveryCredentialProfileList.Add(discoveryCredentialProfile);
            }

            return discoveryCredentialProfileList;
        }

        /// <summary>
        /// Strips double quotes and lowercases the name, so "\"CentOS Linux\"" becomes "unix_centos
        /// linux" and keeps its space. A null name throws inside the try, and the method then
        /// returns "unix_ubuntu".
        /// </summary>
        private string GetOsName(string osName)
        {
            string res = "unix_ubuntu";
            try
            {
                res = "unix_" + osName.Replace("\"", "").ToLower();
            }
            catch (Exception ex)
            {
                Logger.Error($"Error while fetching OS name", ex);
            }
            return res;
        }
    }
}
