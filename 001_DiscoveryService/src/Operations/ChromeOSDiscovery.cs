/*
 * Runs a discovery that gives every credential of type "oauth" to an external helper process and
 * uploads what the helper reports. StartDiscovery first checks for credentials, and without them
 * it closes the command with an empty final payload. Otherwise PrepareContext builds a
 * PluginConfig from GetContexts and GetCredentialProfiles, writes it to a file with
 * Common.CreateConfigFileForGo and waits for the helper's output lines. StartDiscovery then
 * collects the ciList entries from every line, uploads them as one final payload, queues it in the
 * local database if the upload is refused, updates the scan summary and handles a stop request.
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
    /// <summary>
    /// Keeps the rest service, command target and configuration it is built with, and
    /// StartDiscovery passes the same command target on to every helper method.
    /// </summary>
    internal class ChromeOSDiscovery
    {
        RestService? restService;
        /// <summary>
        /// The command target supplies the network id, uuid, scan purpose and credential list for
        /// every payload and helper config built here.
        /// </summary>
        private ResolveCommandTarget commandTarget;
        private Configuration config;

        public ChromeOSDiscovery(RestService restService, ResolveCommandTarget commandTarget, Configuration configuration)
        {
            this.restService = restService;
            this.commandTarget = commandTarget;
            config = configuration;
        }

        /// <summary>
        /// Builds the upload envelope with an empty ciList and failedIpMap and copies the command's
        /// identifying fields into it. finalCall is set only when the cursor has reached the end of
        /// the list: with 10 addresses, a cursor of 10 gives a final payload and a cursor of 0 does
        /// not, while an empty list is final even at 0. If the list is null, reading Count throws,
        /// so the error is logged and the object comes back with every field except finalCall
        /// filled in.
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
                // A null addAssetInCmdb counts as false.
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
        /// Makes a single helper run and a single upload for the whole address list, so a
        /// successful upload always closes the command as "success".
        /// </summary>
        internal void StartDiscovery(int commandId, string commandWorkType, List<string> lstOfIpsinRange, List<string> lstOfIps, DiscoverySummary discoverySummary)
        {
            int batchSize = BatchConfig.BATCH_SIZE;
            int currentPos = 0;
            List<string> result = new();
            // exitCode and errorMessage stay 0 and empty, and every WriteCommandState call in this
            // method passes them unchanged.
            int? exitCode = 0;
            string errorMessage = "";
            Shared.Logger.Debug($"Total Machines To Scan : {lstOfIpsinRange?.Count}");

            // With no credential list there is nothing to run: the server is told the command
            // failed, the local state is recorded as Completed, and an empty payload is still sent
            // so that the server sees the scan end.
            if (commandTarget.credentialsList == null)
            {
                restService.UpdateCommandStatus(config, commandId, "failed");
                DiscoveryCommonOperations.WriteCommandState(commandId, "Completed", exitCode, errorMessage);
                Shared.Logger.Debug($"Data with CommandId : {commandId} Successfully uploaded to Server.");
                var initialObject = GetInitialObjectOfDiscoveredData(commandTarget, lstOfIpsinRange, currentPos);
                // The cursor is still 0 here, so for any non-empty list the envelope comes back
                // non-final (for example 0 < 5), and the flag has to be forced.
                initialObject.finalCall = true;
                restService.DiscoverDataCompressed(initialObject);
                return;
            }

            // A null first credential takes the same failed-and-closed path as a missing list.
            if (commandTarget.credentialsList[0] == null)
            {
                restService.UpdateCommandStatus(config, commandId, "failed");
                DiscoveryCommonOperations.WriteCommandState(commandId, "Completed", exitCode, errorMessage);
                Shared.Logger.Debug($"Data with CommandId : {commandId} Successfully uploaded to Server.");

                var initialObject = GetInitialObjectOfDiscoveredData(commandTarget, lstOfIpsinRange, currentPos);
                initialObject.finalCall = true;
                restService.DiscoverDataCompressed(initialObject);
                return;
            }
            // Take batch for the scanning
            var currentBatchIps = lstOfIpsinRange.Skip(currentPos).Take(batchSize).ToList();
            Shared.Logger.Debug($"Total Machines to Scan in Current Batch : {currentBatchIps?.Count}");
            currentBatchIps = currentBatchIps.ToList();
            // The helper does not read the address list, so this one run covers all of it: the
            // cursor moves to the end of the list and this single upload is marked final.
            currentPos = lstOfIpsinRange.Count;
            // PrepareContext catches its own errors, so a failed helper run shows up here as no
            // lines, and the upload below still goes out with an empty ciList.
            result = PrepareContext(commandTarget);
            Shared.Logger.Debug($"Discovered Data count : {result?.Count}");
            Shared.Logger.Debug($"Current Cursor Positon count : {currentPos}");
            // Because the cursor now equals the list length (for example 3 of 3), this envelope is
            // always marked final when the list is not null.
            var discoveredData = GetInitialObjectOfDiscoveredData(commandTarget, lstOfIpsinRange, currentPos);

            // Each helper output line is encoded JSON, and only its ciList property is used. The
            // helper answers once per credential, so the ciList entries of every line are added
            // to the upload.
            foreach (var resultObject in result)
            {
                // Each line is decoded and then parsed. Nothing in this method catches a parse
                // failure, so a line that is not valid JSON ends StartDiscovery at this point.
                string json = resultObject.GetJsonFromEncodedString();
                Shared.Logger.Debug("JSON : " + json);
                JObject jObject = JObject.Parse(json);
                if (jObject["ciList"] != null)
                {
                    var ciList = jObject["ciList"];
                    // Round-tripping the token through a JSON string produces a plain List<object>
                    // that AddRange can take, and each element comes back as a Json.NET token.
                    discoveredData.ciList.AddRange(JsonConvert.DeserializeObject<List<object>>(JsonConvert.SerializeObject(ciList)));
                }

            }
            // The payload is final here, so a successful upload marks the command "success" on the
            // server and records Completed locally.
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
                // A refused upload is not retried now: the serialized payload is stored in the
                // discovery table together with the command's identifying fields, to be sent to
                // the server later.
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
            // Adds the number of uploaded items to the running total, for example 4 ciList entries
            // add 4, and a null or empty ciList adds nothing.
            discoverySummary.DiscoveredAssets += discoveredData.ciList?.Count > 0 ? discoveredData.ciList.Count : 0;
            discoverySummary.Status = discoveredData.finalCall ? "Completed" : "In Progress";
            // UpdateScanSummary reports through isScanStopRequest whether a stop has been asked
            // for.
            DiscoveryCommonOperations.UpdateScanSummary(discoverySummary, out bool isScanStopRequest, discoveredData.finalCall);
            // On a stop, the same envelope is sent again with its items removed and marked final.
            // If that send is refused, nothing is stored and the command status is left as it is.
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
            }

        }

        /// <summary>
        /// Turns each "oauth" credential into a context that carries its id, access token, type and
        /// name. The filter compares lowercased values, so "OAuth" also matches.
        /// </summary>
        private List<IDiscoveryContext> GetContexts(ResolveCommandTarget commandTarget)
        {

            List<IDiscoveryContext> ctxList = new List<IDiscoveryContext>();

            try
            {
                var chromeCredentialList = commandTarget.credentialsList.Where(x => x?.discoveryType.ToLower() == "oauth".ToLower());

                // ToList runs the filter before the loop, so a null credential or a null
                // discoveryType throws here, and after logging the method returns an empty list.
                var tmpCredList = commandTarget.credentialsList
                    .Where(x => x.discoveryType.ToLower() == "oauth".ToLower()).ToList();

                foreach (var cred in tmpCredList)
                {
                    ChromeDiscoveryContext context = new ChromeDiscoveryContext
                    {
                        id = cred.id,
                        accessToken = cred.accessToken,
                        DiscoveryType = cred.discoveryType,
                        name = cred.name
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
        /// <summary>
        /// Builds the credential profiles that go into the same PluginConfig, with the same "oauth"
        /// filter and the same id, token and type, but without the name. As in GetContexts, any
        /// exception is logged and the profiles built before it are returned.
        /// </summary>
        private List<DiscoveryCredentialProfile> GetCredentialProfiles(ResolveCommandTarget commandTarget)
        {

            List<DiscoveryCredentialProfile> ctxList = new List<DiscoveryCredentialProfile>();

            try
            {

                var tmpCredList = commandTarget.credentialsList
                    .Where(x => x.discoveryType.ToLower() == "oauth".ToLower()).ToList();

                foreach (var cred in tmpCredList)
                {

                    DiscoveryCredentialProfile context = new DiscoveryCredentialProfile
                    {
                        id = cred.id,
                        accessToken = cred.accessToken,
                        DiscoveryType = cred.discoveryType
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

        /// <summary>
        /// Sends both lists to the helper through a config file and returns its raw output lines.
        /// isWmiSSHCall is only passed on to the process call, and StartDiscovery leaves it false.
        /// On any exception the error is logged and the list returned is either still empty or
        /// whatever the process call had already returned.
        /// </summary>
        internal List<string> PrepareContext(ResolveCommandTarget commandTarget, bool isWmiSSHCall = false)
        {
            List<string> result = new();
            try
            {
                PluginConfig pluginConfig = new PluginConfig();
                pluginConfig.DiscoveryContexts = GetContexts(commandTarget);
                pluginConfig.DiscoveryCredentialProfiles = GetCredentialProfiles(commandTarget);


                string inputFilePath = Common.CreateConfigFileForGo(pluginConfig);

                Shared.Logger.Info($"Calling Go Console with argument : {inputFilePath} to perform Discovery. ScanLinuxSoftwaredata : {commandTarget.scanLinuxSoftwareData}");

                result = Common.InvokeGoProcessAndWaitForOutput(inputFilePath, isWmiSSHCall);
                Shared.Logger.Info($"Go Application Completed task. result count : {result?.Count}");
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("error while invoking and getting result from discovery console.", ex);
            }
            return result;
        }

        /// <summary>
        /// Builds one context for each pair of cloud service type and region of the credential:
        /// with 5 service types and 2 regions that makes 10 contexts.
        /// </summary>
        private List<IDiscoveryContext> GetContextsPerCredential(DiscoveryCredentialProfile cred, ProxyConfig proxy)
        {

            List<IDiscoveryContext> ctxList = new List<IDiscoveryContext>();
            // The service loop is the outer one, so the contexts come out grouped by service, each
            // with every region in turn.
            string[] cloudServices = ["AZURE_VM", "AZURE_SQL_DATABASE", "AZURE_STORAGE",
                "AZURE_MY_SQL_DATABASE", "AZURE_POSTGRES_SQL_DATABASE"];

            foreach (string cloudService in cloudServices)
            {
                foreach (string reg in cred.regions)
                {
                    // The proxy argument only chooses the context type. The proxy host, port,
                    // user, password and enabled flag are copied from commandTarget.proxyConfig.
                    if (proxy != null)
                    {
                        ctxList.Add(new CloudDiscoveryContextWithProxy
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
                                regionName = reg,
                                credId = cred.id
                            },
                            cloudServiceType = cloudService
                        });
                    }
                    else
                    {
                        ctxList.Add(new CloudDiscoveryContext
                        {
                            scanLinuxSoftwareData = commandTarget.scanLinuxSoftwareData,
                            enableVMDiscoveryOnHyperV = commandTarget.enableVMDiscoveryOnHyperV,
                            timeout = commandTarget.network.timeout,
                            DiscoveryType = cred.DiscoveryType,
                            regionMap = new RegionMap
                            {
                                regionName = reg,
                                credId = cred.id
                            },
                            cloudServiceType = cloudService
                        });
                    }
                }
            }

            return ctxList;
        }
    }
}
