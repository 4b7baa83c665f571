// Ignore Spelling: Wmi

using DiscoveryService;
using DiscoveryService.DTO;
using DiscoveryService.Extensions;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DiscoveryService.Operations
{
    /// <summary>
    /// Turns batches and credentials into config files for the external process: each address and
    /// discovery type becomes one DiscoveryContext inside a GoConfigObj, which
    /// CreateConfigFileForGo writes to disk.
    /// </summary>
    class ProcessConfigurations
    {
        /// <summary>
        /// Local time down to the ten-millionth of a second gives a 21-digit name, followed by
        /// .txt.
        /// </summary>
        internal const string FILE_NAME_FORMAT = "yyyyMMddhhmmssfffffff";
        internal const string FILE_TYPE = ".txt";

        /// <summary>
        /// Builds the OS-name pass: one sshosname context per batch entry, each carrying every
        /// given credential bound to that entry's address.
        /// </summary>
        internal string PrepareConfigurationToExecuteOSNameCommand(List<string>? batchedList, List<CredentialsList>? credentialsList)
        {
            GoConfigObj obj = new GoConfigObj();
            obj.DiscoveryContexts = new List<DiscoveryContext>();
            Shared.Logger.Debug($"Current Batch Count : {batchedList?.Count}");
            foreach (var iprange in batchedList)
            {

                DiscoveryContext discoveryConfig = new DiscoveryContext();
                discoveryConfig.DiscoveryCredentialProfiles = new List<DiscoveryCredentialProfile>();
                //Mock created.
                discoveryConfig.credential = "t";
                discoveryConfig.UserName = "t";
                discoveryConfig.port = 0;
                //Mock created.
                discoveryConfig.DiscoveryType = "sshosname";
                // The batch entry is used as the address as it stands.
                discoveryConfig.ObjectIp = iprange;
                discoveryConfig.DiscoveryCredentialProfiles = GetCredentialProfiles(credentialsList, iprange);
                obj.DiscoveryContexts.Add(discoveryConfig);
                Shared.Logger.Debug($"machine {iprange} added for {"sshosname"} discovery type.");
            }
            //Creating Json file
            return CreateConfigFileForGo(obj);
        }

        /// <summary>
        /// For each discovery type with at least one credential, every batch address gets a
        /// context, except that addresses in dicMapIpOs get only ssh and all others get every type
        /// but ssh. Example: batch [A, B], map {A: Ubuntu}, types [ssh, wmi] both with credentials
        /// give the contexts (ssh, A) and (wmi, B).
        /// </summary>
        internal string PrepareConfigurationForDiscovery(Dictionary<string, string> dicMapIpOs, RestService restService, ResolveCommandTarget commandTarget, List<string>? batchedList, List<string> discoveryTypeList, List<Wmi>? wmiClasses, List<Reg>? regClasses)
        {
            // Discovery config
            GoConfigObj obj = new GoConfigObj();
            obj.DiscoveryContexts = new List<DiscoveryContext>();
            foreach (var discoveryType in discoveryTypeList)
            {
                //Credentials
                List<CredentialsList> credentialsList = new List<CredentialsList>();
                // Only this type's credentials go into the contexts built below.
                credentialsList = commandTarget.credentialsList.Where(x => x.discoveryType == discoveryType).ToList();
                Shared.Logger.Debug($"Credential Count for Discovery Type : {discoveryType} :{credentialsList?.Count}");
                // A type with no credentials adds nothing, even for addresses the routing would
                // send to it.
                if (credentialsList?.Count > 0)
                {
                    Shared.Logger.Debug($"Machine Count [in Batch] for Discovery Type : {discoveryType} :{batchedList?.Count}");
                    foreach (var iprange in batchedList)
                    {
                        if (dicMapIpOs.ContainsKey(iprange) && discoveryType != "ssh")
                        {
                            continue;
                        }
                        if ((discoveryType == "ssh") && !dicMapIpOs.ContainsKey(iprange))
                        {
                            continue;
                        }
                        DiscoveryContext discoveryConfig = new DiscoveryContext();
                        discoveryConfig.DiscoveryCredentialProfiles = new List<DiscoveryCredentialProfile>();
                        //Mock created.
                        discoveryConfig.credential = "x";
                        discoveryConfig.UserName = "x";
                        discoveryConfig.port = 0;
                        //Mock created.
                        discoveryConfig.DiscoveryType = discoveryType;
                        discoveryConfig.ObjectIp = iprange;
                        if (discoveryType == "ssh")
                        {
                            //Get the os name for each ip.
                            {
                                if (dicMapIpOs.ContainsKey(iprange))
                                {
                                    // The converted OS name selects the command set fetched from
                                    // the server, one request per ssh address.
                                    var osName = GetOsName(dicMapIpOs[iprange]);
                                    List<LinuxCommand> linuxCommands = restService.FetchQueryForLinux(osName);
                                    discoveryConfig.commands = linuxCommands;
                                    discoveryConfig.osName = osName;
                                    discoveryConfig.scanLinuxSoftwareData = commandTarget.scanLinuxSoftwareData;
                                }
                            }
                        }
                        else if (discoveryType == "wmi")
                        {
                            // Only wmi contexts carry the WMI and registry class lists; other
                            // types leave them unset.
                            discoveryConfig.classes = wmiClasses;
                            discoveryConfig.regclasses = regClasses;
                        }
                        // Every context gets the Hyper-V flag regardless of its type.
                        discoveryConfig.enableVMDiscoveryOnHyperV = commandTarget.enableVMDiscoveryOnHyperV;
                        discoveryConfig.DiscoveryCredentialProfiles = GetCredentialProfiles(credentialsList, iprange);
                        obj.DiscoveryContexts.Add(discoveryConfig);
                        Shared.Logger.Debug($"machine {iprange} added for {discoveryType} discovery type.");
                    }
                }
            }
            //Creating Json file
            return CreateConfigFileForGo(obj);
        }

        internal string CreateConfigFileForGo(GoConfigObj obj)
        {
            // Serialized with Newtonsoft, then Base64-encoded from the UTF-8 bytes, so the file
            // holds a single Base64 string.
            string jsonString = JsonConvert.SerializeObject(obj);
            var base64Value = Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonString));
            string fileName = DateTime.Now.ToString(FILE_NAME_FORMAT) + FILE_TYPE;
            var discoveryFile = Path.Combine(Shared.DiscoveryContextPath, fileName);
            // WriteAllText replaces any existing file with the same name.
            File.WriteAllText(discoveryFile, base64Value);
            // Only the bare file name is returned; the file itself sits under
            // Shared.DiscoveryContextPath.
            return fileName;
        }

        /// <summary>
        /// One profile per credential, tagged with the given address; the password is decrypted and
        /// the port copied as is, with no default, unlike the vmware profiles in NutanixDiscovery.
        /// </summary>
        internal List<DiscoveryCredentialProfile> GetCredentialProfiles(List<CredentialsList> credentialsList, string ip)
        {
            List<DiscoveryCredentialProfile> discoveryCredentialProfiles = new List<DiscoveryCredentialProfile>();

            foreach (var item in credentialsList)
            {
                var credProfile = new DiscoveryCredentialProfile();
                credProfile.ObjectIp = ip;
                credProfile.username = item.userName;
                credProfile.password = Utils.CryptoUtil.DecryptStringAES(item.password);
                credProfile.port = item.port;
                discoveryCredentialProfiles.Add(credProfile);
            }
            return discoveryCredentialProfiles;
        }

        private string GetOsName(string osName)
        {
            // Returned if the conversion below throws, e.g. on a null name.
            string response = "unix_ubuntu";
            try
            {
                // Strips double quotes, lower-cases and prefixes unix_: the text Ubuntu wrapped in
                // quotes becomes unix_ubuntu.
                response = "unix_" + osName.Replace("\"","").ToLower();
            }catch(Exception ex)
            {
                Shared.Logger.Error("Error while fetching OS name", ex);
            }

            return response;
        }
    }
}
