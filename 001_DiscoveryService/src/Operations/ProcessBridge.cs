/*
 * Connects the service to the external discovery process run by
 * Common.InvokeGoProcessAndWaitForOutput, with ProcessConfigurations writing the config files that
 * process reads. GetSSHDetailUsingGO runs a first pass over a batch with the ssh credentials to
 * map each answering address to its OS name. That map is the input
 * PrepareAndExecuteDiscoveryProcess takes to decide which addresses get ssh discovery and which
 * get the other types.
 */
using DiscoveryService.DTO;
using DiscoveryService.Extensions;
using log4net;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Renci.SshNet.Messages.Transport;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace DiscoveryService.Operations
{
    class ProcessBridge
    {
        /// <summary>
        /// Created in the constructor and reused for every config file this instance writes.
        /// </summary>
        ProcessConfigurations? processConfig;
        RestService restService;

        public ProcessBridge(RestService restService)
        {
            this.restService = restService;
            processConfig = new ProcessConfigurations();
        }

        // Get Initial data  Like OS, port, etc..
        internal Dictionary<string, string> GetSSHDetailUsingGO(List<string>? batchedList, ResolveCommandTarget commandTarget)
        {
            // Maps address to OS name; stays empty when there are no ssh credentials or the pass
            // fails before any line is read.
            Dictionary<string, string> dicMapIpOs = new Dictionary<string, string>();
            try
            {
                string discoveryType = "ssh";
                var credList = commandTarget.credentialsList?.Where(x => x.discoveryType == discoveryType).ToList();
                Shared.Logger.Debug($"{"ssh"} Credential List : {credList?.Count}");
                // Without ssh credentials no pass runs, and the empty map later routes every
                // address to the non-ssh types.
                if (credList?.Count > 0)
                {
                    string configFileName = processConfig.PrepareConfigurationToExecuteOSNameCommand(batchedList, credList);
                    //discover data
                    var outList = Common.InvokeGoProcessAndWaitForOutput(configFileName);
                    // Each output line is parsed on its own; a bad line is logged and skipped
                    // without losing the others.
                    foreach (string json in outList)
                    {
                        try
                        {
                            if (json.IsNotEmpty())
                            {
                                var diData = json.GetJsonFromEncodedString();
                                string ipAddressOne = string.Empty;
                                string osName = string.Empty;
                                JObject dJson = JObject.Parse(diData);
                                if (dJson["osdata"] != null)
                                {
                                    // The OS name comes from the NAME field inside osdata.
                                    osName = Convert.ToString(dJson["osdata"]["NAME"]);
                                }
                                if (dJson["ipAddress"] != null)
                                {
                                    ipAddressOne = Convert.ToString(dJson["ipAddress"]);
                                }
                                var ipAddress = dJson.GetValueFromJsonProperty("ipAddress");
                                // Only records with both an address and an OS name enter the map;
                                // TryAdd keeps the first name for a repeated address.
                                if (ipAddressOne.IsNotEmpty() && osName.IsNotEmpty())
                                {
                                    dicMapIpOs.TryAdd(ipAddressOne, osName);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Shared.Logger.Error("Error while getting Os name Detail. json val : " + json + " ", ex);
                        }
                    }
                }
                
            }
            catch(Exception ex)
            {
                // A failure outside the per-line handling returns whatever was mapped so far.
                Shared.Logger.Error("error while getting configuration details from ssh.", ex);
            }
            return dicMapIpOs;
        }

        /// <summary>
        /// Writes the full discovery config for the batch using the OS map, runs the process and
        /// returns its output lines without decoding them, unlike GetSSHDetailUsingGO.
        /// </summary>
        private List<string> PrepareAndExecuteDiscoveryProcess(ResolveCommandTarget commandTarget, List<string> batchedList, List<string> discoveryTypeList, List<Wmi>? wmiClasses, List<Reg>? regclasses, Dictionary<string, string> dicMapIpOs)
        {
            List<string> result = new List<string>();
            //preprocess
            string configFileName = processConfig.PrepareConfigurationForDiscovery(dicMapIpOs, restService, commandTarget, batchedList, discoveryTypeList, wmiClasses, regclasses);
            Shared.Logger.Info("Calling Go Console with argument : "+ configFileName +" to perform Discovery.");
            result = Common.InvokeGoProcessAndWaitForOutput(configFileName);
            Shared.Logger.Info($"Go Application Completed task. result count : {result.Count}");
            return result;
        }

    }
}
