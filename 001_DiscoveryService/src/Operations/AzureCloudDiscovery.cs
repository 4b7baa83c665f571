/*
 * Runs one Azure cloud discovery command in a single console pass. PrepareContext decrypts the
 * command's "azure" credentials, builds a context for every pair of service type and region per
 * credential, writes them to a config file and waits for the Go console's output rows.
 * StartDiscovery parses those rows into discovered items and per-address failure reasons, uploads
 * them once as the final payload, and marks the command completed, or stores the payload through
 * the local database manager if the upload fails. The scan summary is then updated, and a stop
 * request triggers one more empty final upload.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using DiscoveryService.DTO;
using DiscoveryService.Utils;

namespace DiscoveryService.Operations
{
    using global::DiscoveryService.Extensions;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System.Collections.Concurrent;
    using System.IO.Compression;
    using System.Threading.Channels;

    /// <summary>
    /// One instance per command target; the constructor just keeps the three arguments, with no
    /// null checks.
    /// </summary>
    internal class AzureCloudDiscovery
    {
        private RestService restService;
        /// <summary>
        /// GetContextsPerCredential takes scan options and proxy values from this field, not from
        /// the target given to PrepareContext.
        /// </summary>
        private ResolveCommandTarget commandTarget;
        /// <summary>
        /// Used only when reporting the command's success status.
        /// </summary>
        private Configuration config;
        public AzureCloudDiscovery(RestService restService, ResolveCommandTarget commandTarget, Configuration configuration)
        {

            this.restService = restService;
            this.commandTarget = commandTarget;
            this.config = configuration;

        }

        /// <summary>
        /// finalCall becomes true only once the cursor is at or past the list length.
        /// StartDiscovery moves it there, because its one scanner pass covers the whole list.
        /// nodesToBeScanned holds the full list, not the batch.
        /// </summary>
        private DiscoveredDataToSend GetInitialObjectOfDiscoveredData(ResolveCommandTarget commandTarget, List<string> lstOfIpsinRange, int currentPos)
        {

            // Constructed outside the try, so a failure while filling it still returns the object
            // with the fields set up to that point and finalCall false.
            DiscoveredDataToSend discoveredData = new DiscoveredDataToSend();
            try
            {
                discoveredData.networkId = commandTarget.networkId;
                discoveredData.uuid = commandTarget.uuid;
                discoveredData.icmpUpdate = false;
                discoveredData.scanPurpose = commandTarget.scanPurpose;
                discoveredData.nodesToBeScanned = lstOfIpsinRange;
                // Only a value equal to true gives true; anything else, including null if the flag
                // is nullable, gives false.
                discoveredData.addAssetInCmdb = (commandTarget.addAssetInCmdb == true) ? true : false;
                discoveredData.pollerId = Shared.PollerId;
                discoveredData.ciList = new List<Object>();
                discoveredData.failedIpMap = new Dictionary<string, List<string>>();

                // Example: with 25 addresses and currentPos 25, finalCall is set; currentPos 10
                // would leave it false.
                if (currentPos >= lstOfIpsinRange.Count)
                {
                    discoveredData.finalCall = true;
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while Getting Initial Object of Discovered Data.", ex);
            }
            return discoveredData;
        }

        /// <summary>
        /// Runs the command once from start to finish: the console run, row routing, a single
        /// upload, the summary update, and on a stop request a second upload with no items.
        /// lstOfIpsinRange must not be null, because its contents are read first.
        /// </summary>
        internal void StartDiscovery(int commandId, string commandWorkType, List<string> lstOfIpsinRange, List<string> lstOfIps, DiscoverySummary discoverySummary)
        {
            int batchSize = BatchConfig.BATCH_SIZE;
            int currentPos = 0;
            List<string> result = new List<string>();
            // WriteCommandState receives these fixed values, 0 and an empty stop status, whenever
            // the command completes.
            int? returnValue = 0;
            string checkStoppedRequestStatus = "";
            Shared.Logger.Debug($"Total Machines To Scan : {lstOfIpsinRange?.Count}");
            // Takes the first batchSize addresses, or all of them when the list is shorter: 30
            // addresses with a batch size of 100 give 30.
            List<string> currentBatchIps = lstOfIpsinRange.Skip(currentPos).Take(batchSize).ToList();
            Shared.Logger.Debug($"Total Machines to Scan in Current Batch : {currentBatchIps?.Count}");
            currentBatchIps = currentBatchIps.ToList();

            // The scanner does not read the address list, so this one pass covers all of it and
            // its upload is the final one, however long the list is.
            currentPos = lstOfIpsinRange.Count;
            // No try here, so an exception from PrepareContext ends the method before any upload,
            // database insert or summary update.
            result = PrepareContext(commandTarget);
            Shared.Logger.Debug($"Discovered Data count : {result?.Count}");
            Shared.Logger.Debug($"Current Cursor Positon count : {currentPos}");
            // The cursor already equals the list length here, so on the normal path finalCall
            // starts true.
            DiscoveredDataToSend discoveredData = GetInitialObjectOfDiscoveredData(commandTarget, lstOfIpsinRange, currentPos);
            bool isStopRequested;
            // Rows are processed in the order the console returned them; for a repeated address
            // TryAdd keeps the earliest reason and discards the rest.
            foreach (string row in result)
            {
                string json = row.GetJsonFromEncodedString();
                Shared.Logger.Debug("JSON : " + json);
                // Invalid JSON in a row makes JObject.Parse throw, ending the method before the
                // upload and the summary update.
                JObject jsonObj = JObject.Parse(json);

                string ipAddress = jsonObj.GetValueFromJsonProperty("ipAddress");
                string errors = jsonObj.GetValueFromJsonProperty("errors");
                // Only whether this token is null is used later; a row without a type property
                // yields null.
                object type = jsonObj["type"];

                DiscoverDataInput discoverDataInput = new DiscoverDataInput();
                discoverDataInput.ipAddress = ipAddress;
                discoverDataInput.hostName = jsonObj.GetValueFromJsonProperty("hostName");
                discoverDataInput.macAddress = jsonObj.GetValueFromJsonProperty("macAddress");
                discoverDataInput.uuid = jsonObj.GetValueFromJsonProperty("uuid");
                discoverDataInput.serialNumber = jsonObj.GetValueFromJsonProperty("serialNumber");
                discoverDataInput.biosSerialNumber = jsonObj.GetValueFromJsonProperty("biosSerialNumber");

                string existingHostId = string.Empty;
                if (string.IsNullOrEmpty(existingHostId))
                {
                    // Any row with errors is recorded as a failure, even when it also carries a
                    // type.
                    if (errors.IsNotEmpty())
                    {
                        // The exact text "error in credentials", or any text containing "Retry-0 :
                        // Failed to", is stored as the reason unchanged. Other error texts fall
                        // through to the per-address detail lookup.
                        if (errors == "error in credentials" || errors?.IndexOf("Retry-0 : Failed to") != -1)
                            discoveredData.failedIpMap.TryAdd(ipAddress, new List<string> { errors });
                        else
                        {
                            try
                            {
                                // Looks up a property whose name is the row's ipAddress value.
                                // Example: errors "timeout" and ["x", "y"] under that name store
                                // ["x", "y"]. If the property is missing or the array is empty,
                                // the two fixed reachability hints are stored instead.
                                JArray array = (JArray)jsonObj[ipAddress];
                                if (array?.Count > 0)
                                {
                                    discoveredData.failedIpMap.TryAdd(ipAddress, (List<string>)array.ToObject(typeof(List<string>)));
                                }
                                else
                                    discoveredData.failedIpMap.TryAdd(ipAddress, new List<string> { "Machine or port [5985, 5986] is not reachable", "Check endpoint, May be winrm is not applied" });
                            }
                            catch
                            {
                                // Taken when the value under the address name exists but is not an
                                // array, which makes the cast throw, or when its items cannot be
                                // turned into strings.
                                discoveredData.failedIpMap.TryAdd(ipAddress, new List<string> { "Error while connecting to Machine or Parsing Data." });
                            }
                        }
                    }
                    else if (type != null)
                    {
                        // The full parsed row becomes the discovered item. Rows that have neither
                        // errors nor a type are skipped and recorded nowhere.
                        discoveredData.ciList.Add(jsonObj);
                    }
                }
                else
                {
                    discoveredData.failedIpMap.TryAdd(discoverDataInput.ipAddress, new List<string> { string.Format("Host already exist with ID={0}", existingHostId) });
                }
            }

            // All items and failures travel in this one upload. If it succeeds and finalCall is
            // set, the server status is set to success and the local state to Completed; a
            // successful upload with finalCall false would update neither.
            if (restService.DiscoverDataCompressed(discoveredData))
            {
                if (discoveredData.finalCall)
                {
                    restService.UpdateCommandStatus(config, commandId, "success");
                    DiscoveryCommonOperations.WriteCommandState(commandId, "Completed", returnValue, checkStoppedRequestStatus);
                    Shared.Logger.Debug($"Data with CommandId : {commandId} Successfully uploaded to Server.");
                }
            }
            else
            {
                Shared.Logger.Info("discover data request failed. adding command data to db.");
                DiscoveryInfo cmdinfo = new DiscoveryInfo();
                // The complete payload, including finalCall, is serialized in the form it would
                // have been sent and saved with the command id and the target's identifiers.
                cmdinfo.jsondata = JsonConvert.SerializeObject(discoveredData);
                cmdinfo.commandid = commandId;
                cmdinfo.networkid = commandTarget.networkId;
                cmdinfo.uuid = commandTarget.uuid;
                cmdinfo.scanpurpose = commandTarget.scanPurpose;
                // Saved as 1 or 0, following the same rule as the payload flag: only true counts.
                cmdinfo.addassetincmdb = (commandTarget.addAssetInCmdb == true) ? 1 : 0;
                int insertedId = Shared.dbManager.InsertIntoDiscoveryTable(cmdinfo);
                // Neither the server status nor the local Completed state changes on this path.
                Shared.Logger.Info("command output data added to db. Command data will send to server in some time.");
            }

            // Discovered items are added to the summary even when the payload was stored instead
            // of sent; the ?. handles a ciList that stayed null because the initial build failed.
            discoverySummary.DiscoveredAssets += (discoveredData.ciList?.Count > 0) ? discoveredData.ciList.Count : 0;
            discoverySummary.Status = (discoveredData.finalCall == true) ? "Completed" : "In Progress";
            // Along with saving the summary, this call sets isStopRequested to say whether a stop
            // was asked for.
            DiscoveryCommonOperations.UpdateScanSummary(discoverySummary, out isStopRequested, discoveredData.finalCall);
            if (isStopRequested)
            {
                Shared.Logger.Debug("Stop Request Received hence stopping Discovery process.");
                // The stop payload has no items but still carries the failures from the first
                // upload, and finalCall is forced so that success records completion again.
                discoveredData.ciList = new List<object>();
                discoveredData.finalCall = true;
                // If this second upload fails, nothing is written to the database, unlike the
                // first upload.
                if (restService.DiscoverDataCompressed(discoveredData))
                {

                    if (discoveredData.finalCall)
                    {
                        restService.UpdateCommandStatus(config, commandId, "success");
                        DiscoveryCommonOperations.WriteCommandState(commandId, "Completed", returnValue, checkStoppedRequestStatus);
                        Shared.Logger.Debug($"Data with CommandId : {commandId} Successfully uploaded to Server.");
                    }

                }
            }


        }

        /// <summary>
        /// Get List of Credential Profiles from Command Target Object.
        /// </summary>
        /// <param name="commandTarget">Input Command Target Object.</param>
        /// <returns>List of Azure Credential Profiles</returns>
        private List<DiscoveryCredentialProfile> GetCredentialProfiles(ResolveCommandTarget commandTarget)
        {
            List<DiscoveryCredentialProfile> discoveryCredentialProfiles = new List<DiscoveryCredentialProfile>();
            try
            {
                // The comparison is exact and case-sensitive, so an entry typed "Azure" is
                // skipped.
                var filterCredentialList = commandTarget.credentialsList.Where(x => x.discoveryType == "azure").ToList();

                foreach (var item in filterCredentialList)
                {
                    DiscoveryCredentialProfile discoveryCredential = new DiscoveryCredentialProfile();
                    discoveryCredential.id = item.id;
                    discoveryCredential.username = item.userName;
                    // Each stored secret, including the four tenant and client values below, is
                    // decrypted with CryptoUtil.DecryptStringAES, so the profiles carry plain
                    // values into the console configuration.
                    discoveryCredential.password = CryptoUtil.DecryptStringAES(item.password);
                    discoveryCredential.communityString = item.communityString;
                    discoveryCredential.DiscoveryType = item.discoveryType;
                    discoveryCredential.regions = item.regions;
                    discoveryCredential.clientId = CryptoUtil.DecryptStringAES(item.clientId);
                    discoveryCredential.clientSecret = CryptoUtil.DecryptStringAES(item.clientSecret);
                    discoveryCredential.tenantId = CryptoUtil.DecryptStringAES(item.tenantId);
                    discoveryCredential.subscriptionId = CryptoUtil.DecryptStringAES(item.subscriptionId);

                    discoveryCredentialProfiles.Add(discoveryCredential);
                }

            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while getting credential List for snmp : ", ex);
            }
            return discoveryCredentialProfiles;
        }


        /// <summary>
        /// Prepare Context for Golang Console.
        /// </summary>
        /// <param name="commandTarget">Command Target Object.</param>
        /// <param name="isWmiSSHCall">Passed on to the Go Console invocation.</param>
        /// <returns>List of Discovery Output of processed machines.</returns>
        internal List<string> PrepareContext(ResolveCommandTarget commandTarget, bool isWmiSSHCall = false)
        {

            List<string> result = new List<string>();
            try
            {
                PluginConfig discoveryConfiguration = new PluginConfig();
                discoveryConfiguration.DiscoveryContexts = new List<IDiscoveryContext>();
                // Profiles come first since the contexts are built from them; both go to the
                // console in one configuration, tied together by credential id.
                discoveryConfiguration.DiscoveryCredentialProfiles = GetCredentialProfiles(commandTarget);

                foreach (DiscoveryCredentialProfile credential in discoveryConfiguration.DiscoveryCredentialProfiles)
                {
                    discoveryConfiguration.DiscoveryContexts.AddRange(GetContextsPerCredential(credential, commandTarget.proxyConfig));
                }

                // The console receives only this file name, so every profile and context must
                // already be in the configuration.
                string file_name = Common.CreateConfigFileForGo(discoveryConfiguration);
                Shared.Logger.Info($"Calling Go Console with argument : {file_name} to perform Discovery. ScanLinuxSoftwaredata : {commandTarget.scanLinuxSoftwareData}");
                // An exception is logged and passed on, so the command is reported failed rather
                // than uploaded as a scan that found nothing.
                result = Common.InvokeGoProcessAndWaitForOutput(file_name, isWmiSSHCall);
                Shared.Logger.Info($"Go Application Completed task. result count : {result?.Count}");
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("error while invoking and getting result from discovery console.", ex);
                throw;
            }
            return result;
        }


        /// <summary>
        /// Get List of Context Object for each cloud service type and region of the credential.
        /// </summary>
        /// <param name="cred">Credential Object</param>
        /// <param name="proxy">Proxy configuration, if any.</param>
        /// <returns>List of Context</returns>
        private List<IDiscoveryContext> GetContextsPerCredential(DiscoveryCredentialProfile cred, ProxyConfig proxy)
        {
            List<IDiscoveryContext> result = new List<IDiscoveryContext>();
            // Output is grouped by service type, then region: regions [r1, r2] give AZURE_VM r1,
            // AZURE_VM r2, AZURE_SQL_DATABASE r1, and so on through AZURE_POSTGRES_SQL_DATABASE
            // r2, ten contexts in all. A credential with no regions yields none.
            string[] cloudServiceTypes = { "AZURE_VM", "AZURE_SQL_DATABASE", "AZURE_STORAGE", "AZURE_MY_SQL_DATABASE", "AZURE_POSTGRES_SQL_DATABASE" };
            foreach (var cloudServiceType in cloudServiceTypes)
            {
                // Null regions throw here. PrepareContext passes the exception on, so the command
                // is reported failed.
                foreach (var region in cred.regions)
                {
                    // The proxy argument only decides which context type is built; the proxy
                    // values come from the commandTarget field, the same target StartDiscovery
                    // passes to PrepareContext.
                    if (proxy != null)
                    {
                        // Every context of the command shares the same scan options and timeout;
                        // only DiscoveryType, region, credential id and service type differ. A
                        // target with a null network throws here.
                        result.Add(new CloudDiscoveryContextWithProxy
                        {
                            scanLinuxSoftwareData = commandTarget.scanLinuxSoftwareData,
                            enableVMDiscoveryOnHyperV = commandTarget.enableVMDiscoveryOnHyperV,
                            timeout = commandTarget.network.timeout,
                            DiscoveryType = cred.DiscoveryType,
                            proxyPort = commandTarget.proxyConfig.port,
                            proxyUsername = commandTarget.proxyConfig.username,
                            proxyPassword = commandTarget.proxyConfig.password,
                            proxyHost = commandTarget.proxyConfig.host,
                            proxyIsEnabled = commandTarget.proxyConfig.isEnabled,
                            regionMap = new RegionMap
                            {
                                regionName = region,
                                credId = cred.id,
                            },
                            cloudServiceType = cloudServiceType
                        });
                    }
                    else
                    {
                        result.Add(new CloudDiscoveryContext()
                        {
                            scanLinuxSoftwareData = commandTarget.scanLinuxSoftwareData,
                            enableVMDiscoveryOnHyperV = commandTarget.enableVMDiscoveryOnHyperV,
                            timeout = commandTarget.network.timeout,
                            DiscoveryType = cred.DiscoveryType,
                            regionMap = new RegionMap
                            {
                                regionName = region,
                                credId = cred.id,
                            },
                            cloudServiceType = cloudServiceType
                        });
                    }
                }
            }

            return result;
        }
    }
}
