/*
 * Runs one AWS cloud discovery command end to end. PrepareContext decrypts the command's "aws"
 * credentials, expands each into one context per service type and region, writes them into a
 * config file and runs the Go console once. StartDiscovery then sorts the console's output rows
 * into discovered items and per-address failures and sends them in a single final upload. A
 * successful upload marks the command successful on the server and completed locally, a failed one
 * is stored through the local database manager, and the scan summary is updated either way.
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
    /// Each instance serves one command target; the constructor only stores its three arguments and
    /// checks none of them for null.
    /// </summary>
    internal class AWSCloudDiscovery
    {
        private RestService restService;
        /// <summary>
        /// GetAWSContextsPerCredential reads scan options and proxy values from this field, even
        /// though PrepareContext takes its own target parameter.
        /// </summary>
        private ResolveCommandTarget commandTarget;
        /// <summary>
        /// Only passed on to UpdateCommandStatus when the command completes.
        /// </summary>
        private Configuration config;
        public AWSCloudDiscovery(RestService restService, ResolveCommandTarget commandTarget, Configuration configuration)
        {

            this.restService = restService;
            this.commandTarget = commandTarget;
            this.config = configuration;

        }

        /// <summary>
        /// finalCall is set only when the cursor has reached the end of the address list.
        /// StartDiscovery moves it there, because its one scanner pass covers the whole list.
        /// nodesToBeScanned gets the whole list, not the current batch.
        /// </summary>
        private DiscoveredDataToSend GetInitialObjectOfDiscoveredData(ResolveCommandTarget commandTarget, List<string> lstOfIpsinRange, int currentPos)
        {

            // Created before the try so that, if filling it fails, the caller still gets an object
            // holding the fields set so far, with finalCall left false.
            DiscoveredDataToSend discoveredData = new DiscoveredDataToSend();
            try
            {
                discoveredData.networkId = commandTarget.networkId;
                discoveredData.uuid = commandTarget.uuid;
                discoveredData.icmpUpdate = false;
                discoveredData.scanPurpose = commandTarget.scanPurpose;
                discoveredData.nodesToBeScanned = lstOfIpsinRange;
                // The == true test turns any value other than true, including null if the flag is
                // nullable, into false.
                discoveredData.addAssetInCmdb = (commandTarget.addAssetInCmdb == true) ? true : false;
                discoveredData.pollerId = Shared.PollerId;
                discoveredData.ciList = new List<Object>();
                discoveredData.failedIpMap = new Dictionary<string, List<string>>();

                // Example: 40 addresses with currentPos 40 set finalCall, while currentPos 0 would
                // leave it false.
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
        /// Handles the whole command in one pass: run the console, route each output row, upload
        /// once, update the scan summary, and send a second, empty final upload if a stop was
        /// requested. lstOfIpsinRange must be non-null, since its contents are read before any
        /// other work.
        /// </summary>
        internal void StartDiscovery(int commandId, string commandWorkType, List<string> lstOfIpsinRange, List<string> lstOfIps, DiscoverySummary discoverySummary)
        {
            int batchSize = BatchConfig.BATCH_SIZE;
            int currentPos = 0;
            List<string> result = new List<string>();
            int? returnValue = 0;
            string checkStoppedRequestStatus = "";
            Shared.Logger.Debug($"Total Machines To Scan : {lstOfIpsinRange?.Count}");
            // Skip(0).Take(batchSize) gives the first batchSize addresses or fewer: 30 addresses
            // with a batch size of 100 give 30.
            List<string> currentBatchIps = lstOfIpsinRange.Skip(currentPos).Take(batchSize).ToList();
            Shared.Logger.Debug($"Total Machines to Scan in Current Batch : {currentBatchIps?.Count}");
            currentBatchIps = currentBatchIps.ToList();

            // The scanner does not read the address list, so this one pass covers all of it and
            // its upload is the final one, however long the list is.
            currentPos = lstOfIpsinRange.Count;
            // Not wrapped in a try, so when PrepareContext throws, nothing is uploaded, stored or
            // written to the summary for this command.
            result = PrepareContext(commandTarget);
            Shared.Logger.Debug($"Discovered Data count : {result?.Count}");
            Shared.Logger.Debug($"Current Cursor Positon count : {currentPos}");
            // Built after the cursor moves, so on the normal path finalCall is already true before
            // any row is read.
            DiscoveredDataToSend discoveredData = GetInitialObjectOfDiscoveredData(commandTarget, lstOfIpsinRange, currentPos);
            bool isStopRequested;
            // Rows are handled in console order; failedIpMap.TryAdd keeps the first reason
            // recorded for an address and ignores later rows for the same address.
            foreach (string row in result)
            {
                string json = row.GetJsonFromEncodedString();
                Shared.Logger.Debug("JSON : " + json);
                // A row that is not valid JSON makes JObject.Parse throw, which leaves
                // StartDiscovery before the upload and the summary update.
                JObject jsonObj = JObject.Parse(json);

                string ipAddress = jsonObj.GetValueFromJsonProperty("ipAddress");
                string errors = jsonObj.GetValueFromJsonProperty("errors");
                // Kept as the raw token because only its presence matters below; a missing
                // property gives null.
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
                    // A row with errors goes to failedIpMap only, even if it also has a type.
                    if (errors.IsNotEmpty())
                    {
                        // Two kinds of error text become the reason as they stand: exactly "error
                        // in credentials", or any text containing "Retry-0 : Failed to". Any other
                        // error looks for per-address detail instead.
                        if (errors == "error in credentials" || errors?.IndexOf("Retry-0 : Failed to") != -1)
                            discoveredData.failedIpMap.TryAdd(ipAddress, new List<string> { errors });
                        else
                        {
                            try
                            {
                                // Reads the property named by the row's own ipAddress value.
                                // Example: errors "timeout" with ["a", "b"] under that name stores
                                // ["a", "b"]. A missing property casts to a null array, so the two
                                // fixed reachability hints are stored, as they are for an empty
                                // array.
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
                                // Reached when the value under the address name is present but not
                                // an array, since the cast then throws, or when converting its
                                // items to strings fails.
                                discoveredData.failedIpMap.TryAdd(ipAddress, new List<string> { "Error while connecting to Machine or Parsing Data." });
                            }
                        }
                    }
                    else if (type != null)
                    {
                        // The whole parsed row is uploaded as the item. A row with neither errors
                        // nor a type is dropped and appears in neither collection.
                        discoveredData.ciList.Add(jsonObj);
                    }
                }
                else
                {
                    discoveredData.failedIpMap.TryAdd(discoverDataInput.ipAddress, new List<string> { string.Format("Host already exist with ID={0}", existingHostId) });
                }
            }

            // One upload carries every item and failure. On success with finalCall set, the server
            // status becomes success and the local state Completed; with finalCall false, a
            // successful upload would change no status.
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
                // The whole payload, finalCall included, is serialized as it would have been sent,
                // and stored alongside the command id and the target's identifiers.
                cmdinfo.jsondata = JsonConvert.SerializeObject(discoveredData);
                cmdinfo.commandid = commandId;
                cmdinfo.networkid = commandTarget.networkId;
                cmdinfo.uuid = commandTarget.uuid;
                cmdinfo.scanpurpose = commandTarget.scanPurpose;
                // Stored as 1 or 0 rather than a bool, with the same true-only rule as the payload
                // flag.
                cmdinfo.addassetincmdb = (commandTarget.addAssetInCmdb == true) ? 1 : 0;
                int insertedId = Shared.dbManager.InsertIntoDiscoveryTable(cmdinfo);
                // The server status and the local Completed state are not updated in this branch.
                Shared.Logger.Info("command output data added to db. Command data will send to server in some time.");
            }

            // Items count toward the summary even when the upload failed and the payload went to
            // the database; the ?. covers a ciList left null by a failed initial build.
            discoverySummary.DiscoveredAssets += (discoveredData.ciList?.Count > 0) ? discoveredData.ciList.Count : 0;
            discoverySummary.Status = (discoveredData.finalCall == true) ? "Completed" : "In Progress";
            // Besides saving the summary, this call reports through isStopRequested whether a stop
            // was requested for the scan.
            DiscoveryCommonOperations.UpdateScanSummary(discoverySummary, out isStopRequested, discoveredData.finalCall);
            if (isStopRequested)
            {
                Shared.Logger.Debug("Stop Request Received hence stopping Discovery process.");
                // The stop upload empties the items but keeps failedIpMap from the first upload,
                // and forces finalCall so that success writes the completed status again.
                discoveredData.ciList = new List<object>();
                discoveredData.finalCall = true;
                // A failure of this second upload is not stored in the database, unlike the first
                // upload.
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
        /// <returns>List of AWS Credential Profiles</returns>
        private List<DiscoveryCredentialProfile> GetCredentialProfiles(ResolveCommandTarget commandTarget)
        {
            List<DiscoveryCredentialProfile> discoveryCredentialProfiles = new List<DiscoveryCredentialProfile>();
            try
            {
                // Matching is exact and case-sensitive: an entry typed "AWS" is not picked up.
                var filterCredentialList = commandTarget.credentialsList.Where(x => x.discoveryType == "aws").ToList();

                foreach (var item in filterCredentialList)
                {
                    DiscoveryCredentialProfile discoveryCredential = new DiscoveryCredentialProfile();
                    discoveryCredential.id = item.id;
                    // The port falls back to "161" when the entry has none.
                    discoveryCredential.port = (item == null || item.port == null) ? "161" : item.port;
                    discoveryCredential.username = item.userName;
                    // Stored secrets are decrypted here with CryptoUtil.DecryptStringAES, so each
                    // profile holds plain values that PrepareContext places in the console
                    // configuration.
                    discoveryCredential.password = CryptoUtil.DecryptStringAES(item.password);
                    discoveryCredential.communityString = item.communityString;
                    discoveryCredential.DiscoveryType = item.discoveryType;
                    discoveryCredential.accessKeyID = CryptoUtil.DecryptStringAES(item.accessKeyID);
                    discoveryCredential.secretKeyID = CryptoUtil.DecryptStringAES(item.secretKeyID);
                    discoveryCredential.regions = item.regions;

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
                // Profiles are built first because each one then yields its own contexts; both
                // lists go to the console in the same configuration, linked by credential id.
                discoveryConfiguration.DiscoveryCredentialProfiles = GetCredentialProfiles(commandTarget);

                foreach (DiscoveryCredentialProfile credential in discoveryConfiguration.DiscoveryCredentialProfiles)
                {
                    discoveryConfiguration.DiscoveryContexts.AddRange(GetAWSContextsPerCredential(credential, commandTarget.proxyConfig));
                }

                // Only the file name reaches the console, so the configuration must be complete
                // before this call.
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
        private List<IDiscoveryContext> GetAWSContextsPerCredential(DiscoveryCredentialProfile cred, ProxyConfig proxy)
        {
            List<IDiscoveryContext> result = new List<IDiscoveryContext>();
            // Contexts come out ordered by service type, then region: regions [r1, r2] give EC2
            // r1, EC2 r2, RDS r1, RDS r2, S3 r1, S3 r2, six in all. An empty region list gives
            // none.
            string[] cloudServiceTypes = { "AWS_EC2", "AWS_RDS", "AWS_S3" };
            foreach (var cloudServiceType in cloudServiceTypes) {
                // A credential with null regions throws. PrepareContext passes this on, so the
                // command is reported failed.
                foreach (var region in cred.regions)
                {
                    // The proxy argument only picks the context type; the proxy values are read
                    // from the commandTarget field, which is the target PrepareContext uses when
                    // StartDiscovery calls it.
                    if (proxy != null)
                    {
                        // Scan options and timeout are the same for every context of the command;
                        // only DiscoveryType, region, credential id and service type vary. A null
                        // network on the target throws here.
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
