/*
 * Decides which IPs a discovery command scans and which IDiscovery implementation runs the scan.
 * The list comes from domain hosts resolved to IPs, from an address range, or from an explicit
 * list filtered by exclusions. The list is written into the request, where the chosen class reads
 * it. SNMP credentials take precedence over the "sccm_network" type, and CommonDiscovery is the
 * default.
 */
using System;
using System.Collections.Generic;
using DiscoveryService.DTO;
using DiscoveryService.Operations;
using DiscoveryService.Utils;
using System.Linq;
using static DiscoveryService.Shared;

namespace DiscoveryService.Discovery
{
    class DiscoveryProcess
    {
        /// <summary>
        /// The IP list is resolved before the class is chosen. A domain network's credentials are
        /// replaced with a single wmi entry, so a domain scan never selects SNMPDiscovery.
        /// </summary>
        internal void PerformDiscovery(DiscoveryRequest discoveryRequest)
        {
            //decide which iplist to use
            if (discoveryRequest.CommandTarget.network.networkType == "domain_network")
            {
                discoveryRequest.LstIPsToScan = GetIpListForDomainNetworkScan(discoveryRequest);
            }
            else if (discoveryRequest.CommandTarget.network.ipRangeType == "specific_range")
            {
                discoveryRequest.LstIPsToScan = NetworkUtils.GetAllIpAddress(discoveryRequest.CommandTarget.network.ipRangeStart, discoveryRequest.CommandTarget.network.ipRangeEnd);
            }
            else if (discoveryRequest.CommandTarget.network.ipRangeType == "comma_separated_ips")
            {

                // Example with ipList [a, b, c], excluded [b] and existing [c]: these purposes
                // scan [a, c], while other purposes also remove existing IPs and scan only [a].
                // Except also removes duplicate entries.
                if (discoveryRequest.CommandTarget.scanPurpose == "scan_now_asset" || discoveryRequest.CommandTarget.scanPurpose == "update_existing_asset")
                {
                    discoveryRequest.LstIPsToScan = discoveryRequest.CommandTarget.network.ipList?.Select(x => Convert.ToString(x)).ToList();
                    if(discoveryRequest.LstIPsToScan == null || discoveryRequest.LstIPsToScan.Count == 0)
                    {
                        discoveryRequest.LstIPsToScan = discoveryRequest.CommandTarget.existingIpSet;
                    }

                    if (discoveryRequest.CommandTarget.network.excludeIpListInScan?.Count > 0)
                    {
                        discoveryRequest.LstIPsToScan = discoveryRequest.LstIPsToScan.Except(discoveryRequest.CommandTarget.network.excludeIpListInScan).ToList();
                    }
                }
                else
                {
                    discoveryRequest.LstIPsToScan = discoveryRequest.CommandTarget.network.ipList.Select(x => x.ToString()).ToList();
                    if (discoveryRequest.CommandTarget.network.excludeIpListInScan?.Count > 0)
                    {
                        discoveryRequest.LstIPsToScan = discoveryRequest.LstIPsToScan.Except(discoveryRequest.CommandTarget.network.excludeIpListInScan).ToList();
                    }
                    if (discoveryRequest.CommandTarget.existingIpSet?.Count > 0)
                    {
                        discoveryRequest.LstIPsToScan = discoveryRequest.LstIPsToScan.Except(discoveryRequest.CommandTarget.existingIpSet).ToList();
                    }
                }
                
            }

            IDiscovery discovery;

            // The comparison with true makes a null credential list count as no SNMP.
            if (discoveryRequest.CommandTarget.credentialsList?.Any(x => x.discoveryType == "snmp") == true)
            {
                discovery = new SNMPDiscovery();
            }
            else if (discoveryRequest.CommandTarget.network.networkType == "sccm_network")
            {
                discovery = new SCCMDiscovery();
            }
            else
            {
                discovery = new CommonDiscovery();
            }

            // With nothing to scan, an empty final payload is sent, the command is marked
            // "success" and the scan ends here. An SCCM scan takes its nodes from the server, not
            // from this list.
            if (!(discovery is SCCMDiscovery) && (discoveryRequest.LstIPsToScan == null || discoveryRequest.LstIPsToScan?.Count == 0))
            {
                DiscoveredDataToSend objToSend = new DiscoveredDataToSend();
                objToSend.finalCall = true;
                objToSend.networkId = discoveryRequest.CommandTarget.networkId;
                objToSend.uuid = discoveryRequest.CommandTarget.uuid;
                discoveryRequest.RestServices.DiscoverData(objToSend);
                discoveryRequest.RestServices.UpdateCommandStatus(discoveryRequest.Config, discoveryRequest.CommandId, "success");
                return;
            }

            discovery.DiscoverAssets(discoveryRequest);
        }
        private List<string> GetIpListForDomainNetworkScan(DiscoveryRequest request)
        {
            request.CommandTarget.credentialsList = new List<CredentialsList>();
            CredentialsList cred = new CredentialsList()
            {
                userName = request.CommandTarget.network.domainName + "\\" + request.CommandTarget.network.username,
                password = request.CommandTarget.network.password,
                discoveryType = "wmi",
            };
            request.CommandTarget.credentialsList.Add(cred);
            var lstHostName = Operations.LDAPService.GetAllAvailableMachines(request.CommandTarget.network);
            Logger.Info("Resolving Ips from host");
            var ips = NetworkUtils.GetAllIpsFromHosts(lstHostName);
            Logger.Info($"IP resolved from host. resolved Ips count : {ips?.Count}");
            return ips;
        }
    }
}
