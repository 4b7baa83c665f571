/*
 * Lists the DNS host names of computer objects in Active Directory, taking connection settings
 * from either a Network or an AgentNetworkRest object. GetAllAvailableMachines turns the dotted
 * domain name into a base distinguished name and binds to the domain controller with the supplied
 * credentials. It then runs a paged search whose filter comes from GetFilterString via FormFilter.
 * When an OU is given, a result is kept only if its direct parent's name matches it. Errors are
 * logged rather than thrown, so callers get whatever names were collected, with duplicates
 * removed.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;

using DiscoveryService.DTO;
using DiscoveryService.Utils;
using static DiscoveryService.Shared;

namespace DiscoveryService.Operations
{
    internal class LDAPService
    {
        internal static List<string> GetAllAvailableMachines(object netObj)
        {
            List<string> lstOfIp = new List<string>();
            try
            {

                string domainControllerName, userName, password, ldapDomain, ou;
                if (netObj is Network net)
                {
                    domainControllerName = net.domainControllerName;
                    userName = net.username;
                    // The stored password goes through CryptoUtil.DecryptStringAES before it is
                    // used for the bind.
                    password = CryptoUtil.DecryptStringAES(net.password);
                    ldapDomain = net.domainName;
                    ou = net.ou;
                }
                else if (netObj is AgentNetworkRest agentNet)
                {

                    domainControllerName = agentNet.domainControllerName;
                    userName = agentNet.username;
                    password = CryptoUtil.DecryptStringAES(agentNet.password);
                    ldapDomain = agentNet.domainName;
                    ou = agentNet.ou;
                }
                else
                {
                    domainControllerName = ou = ldapDomain = password = userName = string.Empty;
                }

                Logger.Info($"Getting Hostname for domain controller :{domainControllerName}.");
                //Check if domain is not null or empty
                string localDomain = "";
                // Builds the search base from the dotted domain name, e.g. corp.example.com
                // becomes DC=corp,DC=example,DC=com; empty parts are dropped, so corp..com gives
                // DC=corp,DC=com.
                if (!string.IsNullOrEmpty(ldapDomain) && ldapDomain.Length > 0)
                {
                    try
                    {
                        string[] domainParts = ldapDomain.Split(['.'], StringSplitOptions.RemoveEmptyEntries);
                        var arrayLength = domainParts.Length;
                        for (int i = 0; i < arrayLength; i++)
                        {
                            localDomain = localDomain + "DC=" + domainParts[i];
                            if (i != (arrayLength - 1))
                            {
                                localDomain = localDomain + ",";
                            }
                        }
                    }
                    catch
                    {
                        // Do nothing
                    }
                }


                var ldapUrl = "LDAP://" + domainControllerName;
                if (!string.IsNullOrEmpty(localDomain) && localDomain.Length > 0)
                {
                    ldapUrl = "LDAP://" + domainControllerName + "/" + localDomain;
                }

                Logger.Debug($"Ldap Url detail : {ldapUrl}");
                using var domainEntry = new DirectoryEntry(ldapUrl, userName, password)
                {
                    AuthenticationType = AuthenticationTypes.Secure
                };

                using var ldapSrch = new DirectorySearcher(domainEntry)
                {
                    Filter = GetFilterString(),
                    PropertyNamesOnly = true
                };
                // Only name and dNSHostName are requested, yet the loop opens each result's
                // DirectoryEntry to read values.
                ldapSrch.PropertiesToLoad.Add("name");
                ldapSrch.PropertiesToLoad.Add("dNSHostName");
                // A non-zero PageSize makes the searcher page through results, so more entries
                // than the server's per-query limit can come back.
                ldapSrch.PageSize = 20000;
                using SearchResultCollection collection = ldapSrch.FindAll();

                foreach (SearchResult result in collection)
                {
                    var hostName = "";
                    var windowsPath = "";
                    try
                    {
                        // Only the direct parent is compared, so computers in OUs nested below the
                        // given one are skipped.
                        var checkDirectoryEntryParent = result.GetDirectoryEntry().Parent;
                        if (!string.IsNullOrEmpty(ou) && checkDirectoryEntryParent != null)
                        {
                            // An OU given as OU=Sales is compared without its first three
                            // characters on both sides; a bare Sales is compared to the parent
                            // name minus its prefix. Both comparisons ignore case.
                            if (ou.Contains('='))
                            {
                                if (checkDirectoryEntryParent.Name.Substring(3).ToLower() == ou.Substring(3).ToLower())
                                {
                                    //Discover The Machine.
                                }
                                else
                                {
                                    continue; //If Filter OU in AD and OU user added for discovery is not matching, Machines will not be discovered.
                                }
                            }
                            else if (checkDirectoryEntryParent.Name.Substring(3).ToLower() != ou.ToLower())
                            {
                                continue; //If Filter OU in AD and OU user added for discovery is not matching, Machines will not be discovered.
                            }
                        }

                        // Drops the CN= prefix, giving the short computer name used as a fallback.
                        hostName = result.GetDirectoryEntry().Name.Substring(3);
                        var computerProperties = result.GetDirectoryEntry().Properties;
                        // If reading dNSHostName throws, the catch adds hostName as set so far
                        // instead.
                        windowsPath = computerProperties["dNSHostName"][0].ToString();
                        lstOfIp.Add(windowsPath);
                    }
                    catch
                    {
                        lstOfIp.Add(hostName);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error while getting all available computers from AD : ", e);
            }

            // Removes exact duplicates only; names differing in case are both kept.
            lstOfIp = lstOfIp.Distinct().ToList();
            Logger.Info($"Hostname fetched : {lstOfIp.Count}.");
            return lstOfIp;
        }

        private static string FormFilter(string objectCategory, string filter)
        {
            // computer and * give (&(objectCategory=computer)(dNSHostName=*)), matching computer
            // objects with any dNSHostName; GetFilterString wraps this single clause in (|...),
            // which matches the same objects.
            var formedFilter = string.Format("(&(objectCategory={0})(dNSHostName={1}))", objectCategory, filter);
            return formedFilter;
        }

        private static string GetFilterString()
        {
            var orFilter = "";
            orFilter += FormFilter("computer", "*");
            return "(|" + orFilter + ")";
        }
    }
}
