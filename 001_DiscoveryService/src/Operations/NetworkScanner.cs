/*
 * Works out which addresses or host names a scan command should cover, from its scanPurpose and
 * whether the network is a domain network. New-asset and ping scans take domain targets from
 * DiscoveryCommonOperations.GetIpListForDomainNetworkScan, otherwise the configured IP range and
 * explicit list. Rescans of existing assets use the command's existing host and IP sets. Errors
 * are logged, and an empty or partial list is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DiscoveryService.DTO;
using DiscoveryService.Utils;
using static DiscoveryService.Shared;

namespace DiscoveryService.Operations
{
    internal class NetworkScanner
    {
        public static List<string> CollectIpDataToScan(ResolveCommandTarget commandTarget)
        {
            List<string> ips = new List<string>();
            try
            {
                Dictionary<string, string> failedIpMap = new Dictionary<string, string>();

                var network = commandTarget.network;
                var scanPurpose = commandTarget.scanPurpose;
                Logger.Debug("Scan Purpose : " + scanPurpose);
                // Purpose strings are matched exactly and case-sensitively; an unrecognised
                // purpose returns an empty list.
                if (scanPurpose == "scan_new_asset" || scanPurpose == "ping_available_asset")
                {
                    if (network.networkType == "domain_network")
                    {
                        ips = DiscoveryCommonOperations.GetIpListForDomainNetworkScan(commandTarget, commandTarget.network);
                        if(network.excludeIpListInScan != null)
                        {
                            if (network.excludeIpListInScan?.Count > 0)
                            {
                                Logger.Debug($"Excluding {network.excludeIpListInScan.Count} Machines from scan as per user input.");
                                // Except removes excluded entries and also collapses duplicates in
                                // what remains.
                                ips = ips.Except(network.excludeIpListInScan).ToList();
                                Logger.Debug("Machines Excluded from scan if any in exclude list.");
                            }
                        }
                       
                    }
                    else
                    {
                        ips = NetworkUtils.GetAllIpListInRangeAndExplicitSet(network.ipRangeStart, network.ipRangeEnd, network.ipList, network.excludeIpListInScan, network.ipRangeType);
                    }
                }
                else if (scanPurpose == "update_existing_asset" || scanPurpose == "scan_now_asset" || scanPurpose == "service_discovery")
                {
                    if (network.networkType == "domain_network")
                    {
                        commandTarget.credentialsList = new List<CredentialsList>();
                        CredentialsList credentialsList = new CredentialsList();
                        credentialsList.userName = $"{network.domainName}\\{network.username}";
                        credentialsList.password = network.password;
                        credentialsList.discoveryType = "wmi";
                        commandTarget.credentialsList.Add(credentialsList);
                        ips = NetworkUtils.GetAllIpListInHostsetAndExplicitSet(commandTarget.existingHostSet, commandTarget.existingIpSet, network.excludeIpListInScan, failedIpMap);
                    }
                    else
                    {
                        // Non-domain rescans pass an empty exclude list, so excludeIpListInScan
                        // has no effect on this path.
                        ips = NetworkUtils.GetAllIpListInHostsetAndExplicitSet(commandTarget.existingHostSet, commandTarget.existingIpSet, new List<string>(), failedIpMap);
                    }
                }
            }
            catch (Exception)
            {
                Logger.Error("Error while getting Network Scan Data. ");
            }

            // Turns a null result from a helper into an empty list.
            return ips ?? new List<string>();
        }
    }
}
