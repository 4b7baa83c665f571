/*
 * Discovers SNMP devices for one scan command by writing per-address discovery contexts into a
 * config file, running the external Go process on it, and decoding each output line from base64
 * into UTF-8 JSON. Work runs in two phases: an "snmpip" probe that finds responding addresses with
 * their system OID and answering credential id, then batched "snmp" discovery whose contexts carry
 * scalar and tabular metric OIDs fetched per system OID. Device type and vendor come from map data
 * in Shared.snmpMAPData, which the constructor loads when it is missing or empty. Each batch is
 * uploaded compressed, or saved through Shared.dbManager when the upload fails, and the command
 * status is set on the final batch. Discover builds its own address list, registers it and honours
 * stop requests; DiscoverUpdated and DiscoverUpdatedRefactored take the list and the summary from
 * the caller.
 */
using CBORObject = PeterO.Cbor.CBORObject;

using DiscoveryService.DTO;
using DiscoveryService.Utils;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.Text;
using static DiscoveryService.DTO.CredentialsList;
using DiscoveryService.Extensions;

namespace DiscoveryService.Operations;

/// <summary>
/// One instance serves one command target; all three discovery methods read ids, scan purpose,
/// network settings and credentials from commandTarget and report through restService.
/// </summary>
internal class SNMPDiscovery
{
	private RestService restService;

	/// <summary>
	/// Supplies uuid, networkId, scanPurpose, addAssetInCmdb, the network settings and the
	/// credential list that every payload and credential profile is built from.
	/// </summary>
	private ResolveCommandTarget commandTarget;

	private Configuration config;

	public SNMPDiscovery(RestService restService, ResolveCommandTarget commandTarget, Configuration configuration)
	{
		this.restService = restService;
		this.commandTarget = commandTarget;
		config = configuration;
		// Map data is fetched only when absent or when its device-type map is empty, so one fetch
		// serves every later instance; Discover and DiscoverUpdated index deviceTypeMap and
		// vendorMap directly, while DiscoverUpdatedRefactored checks them with null-conditional
		// lookups.
		if (Shared.snmpMAPData == null || Shared.snmpMAPData?.deviceTypeMap.Count == 0)
		{
			Shared.snmpMAPData = restService.FetchSNMPMapDataCompressed();
		}
	}

	/// <summary>
	/// Runs both phases over the caller's address list, appends each responding address to
	/// lstOfSNMPDevices, and adds asset counts and status to the caller's discoverySummary instead
	/// of creating one.
	/// </summary>
	internal void DiscoverUpdated(int commandId, string commandWorkType, List<string> lstOfSNMPDevices, List<string> lstOfIps, DiscoverySummary discoverySummary)
	{
		bool anyNonSnmpCredExist = false;
		try
		{
			// When any non-SNMP credential exists, this method never marks a batch final and never
			// sets the command status, and the summary stays "In Progress".
			anyNonSnmpCredExist = AnyNonSnmpCredExist();
			Shared.Logger.Debug($"Any Non SMTP Credential Exist : {anyNonSnmpCredExist}");
			Shared.Logger.Info("Starting SNMP Discovery.");
			Network network = commandTarget.network;
			// This filter matches on type, while the credential profile helpers match on
			// discoveryType; only the first match's port is used for every context, and 161 is the
			// fallback.
			List<DTO.CredentialsList> snmpCredentials = commandTarget.credentialsList.Where((DTO.CredentialsList x) => x.type == "snmp").ToList();
			GoConfigObj goConfigObj = new GoConfigObj();
			goConfigObj.uuid = commandTarget.uuid;
			goConfigObj.networkId = commandTarget.networkId;
			goConfigObj.DiscoveryContexts = new List<DiscoveryContext>();
			Dictionary<string, string> ipSysIDList = new Dictionary<string, string>();
			Dictionary<string, int> ipCredIDList = new Dictionary<string, int>();
			// First phase: the system-OID probe, in batches of BatchConfig.BATCH_SIZE over the
			// whole address list.
			int batchSize = BatchConfig.BATCH_SIZE;
			int cursor = 0;
			// The loop runs while cursor <= Count, so an empty list still gets one pass with no
			// contexts, and a count that is an exact multiple of the batch size ends with an empty
			// pass; for example, with a batch size of 50 and 100 addresses, passes start at 0, 50
			// and 100.
			while (cursor <= lstOfIps.Count)
			{
				// Clearing the contexts on each pass keeps every config file limited to the
				// current batch.
				goConfigObj.DiscoveryContexts = new List<DiscoveryContext>();
				List<string> lstOfIPs = lstOfIps.Skip(cursor).Take(batchSize).ToList();
				cursor += batchSize;
				Shared.Logger.Debug($"SNMP_OID Current cursor position : {cursor}");
				for (int i = 0; i < lstOfIPs.Count; i++)
				{
					DiscoveryContext discoveryContext = new DiscoveryContext();
					discoveryContext.uuid = commandTarget.uuid;
					discoveryContext.networkId = commandTarget.networkId;
					discoveryContext.pollerId = Shared.PollerId;
					discoveryContext.port = ((snmpCredentials == null || snmpCredentials.Count == 0 || snmpCredentials[0].port == null) ? "161" : snmpCredentials[0].port);
					discoveryContext.DiscoveryType = "snmpip";
					discoveryContext.ObjectIp = lstOfIPs[i];
					// No credential id is passed here, so every snmp and snmp_v3 credential is
					// offered to the probe for each address.
					discoveryContext.DiscoveryCredentialProfiles = GetDiscoveryCredentialProfileForSNMP(lstOfIPs[i]);
					goConfigObj.DiscoveryContexts.Add(discoveryContext);
				}
				// The config file path is the only argument given to the Go process, and the call
				// blocks until its output lines are collected.
				string goConfigPath = Common.CreateConfigFileForGo(goConfigObj);
				Shared.Logger.Info("Calling Go Console with argument : " + goConfigPath + " to perform System Oids Scan..");
				List<string> probeOutputs = Common.InvokeGoProcessAndWaitForOutput(goConfigPath);
				Shared.Logger.Info($"Go Application Completed task. result count : {probeOutputs.Count}");
				foreach (string encodedOutputLine in probeOutputs)
				{
					byte[] bytes = Convert.FromBase64String(encodedOutputLine);
					string json = Encoding.UTF8.GetString(bytes);
					JObject jObject = JObject.Parse(json);
					string ipAddress = Convert.ToString(jObject["ipAddress"]);
					string status = Convert.ToString(jObject["status"]);
					string systemOid = Convert.ToString(jObject["systemOid"]);
					// Status "1" marks a responder, and only responders are recorded: the address
					// goes to the caller's list and its system OID is kept for the metric lookup
					// in phase two.
					if (status == "1")
					{
						lstOfSNMPDevices.Add(ipAddress);
						// Dictionary.Add throws if the same address appears twice in the probe
						// output, and the exception reaches the outer catch, which marks the
						// command failed.
						ipSysIDList.Add(ipAddress, systemOid);
						// A missing or non-numeric id parses to 0 and is not stored, so phase two
						// then offers every SNMP credential for that address.
						int.TryParse(Convert.ToString(jObject["id"]), out var credId);
						Shared.Logger.Debug($"Credential Id for ip : {ipAddress} is {credId}");
						if (credId > 0)
						{
							ipCredIDList.Add(ipAddress, credId);
						}
					}
				}
			}
			int batchSize2 = 5;
			int cursor2 = 0;
			// Intersect keeps only addresses from this call's list, each once, because
			// lstOfSNMPDevices belongs to the caller and may hold entries from earlier work.
			List<string> snmpDevices = lstOfIps.Intersect(lstOfSNMPDevices).ToList();
			Shared.Logger.Debug($"SNMP Devices To Discover. : {snmpDevices?.Count}");
			// With no responders the loop still makes one pass, and cursor2 becomes 5, which is
			// >= 0, so a final call still reaches the server and the command status gets settled.
			// With 7 devices and batch 5, cursor2 is 10 after the second pass, so that batch
			// carries finalCall; with 5 devices the first pass is the last.
			while (cursor2 < snmpDevices.Count || cursor2 == 0)
			{
				List<string> lstOfIPs2 = snmpDevices.Skip(cursor2).Take(batchSize2).ToList();
				cursor2 += batchSize2;
				goConfigObj.DiscoveryContexts = new List<DiscoveryContext>();
				Shared.Logger.Debug($"SNMP Current cursor position : {cursor2}");
				for (int j = 0; j < lstOfIPs2.Count; j++)
				{
					DiscoveryContext discoveryContext2 = new DiscoveryContext();
					discoveryContext2.uuid = commandTarget.uuid;
					discoveryContext2.networkId = commandTarget.networkId;
					discoveryContext2.pollerId = Shared.PollerId;
					discoveryContext2.port = ((snmpCredentials == null || snmpCredentials.Count == 0 || snmpCredentials[0].port == null) ? "161" : snmpCredentials[0].port);
					discoveryContext2.DiscoveryType = "snmp";
					discoveryContext2.ObjectIp = lstOfIPs2[j];
					int credentialId = 0;
					// The credential id found by the probe narrows the profiles to the credential
					// that answered; 0 keeps all SNMP credentials.
					if (ipCredIDList.ContainsKey(lstOfIPs2[j]))
					{
						credentialId = ipCredIDList[lstOfIPs2[j]];
					}
					discoveryContext2.DiscoveryCredentialProfiles = GetDiscoveryCredentialProfileForSNMP(lstOfIPs2[j], credentialId);
					discoveryContext2.ScalarMetrics = new Dictionary<string, string>();
					Dictionary<string, Dictionary<string, string>> tabularMetrics = new Dictionary<string, Dictionary<string, string>>();
					if (ipSysIDList.ContainsKey(lstOfIPs2[j]))
					{
						// One REST call per responding device, keyed by its system OID; devices
						// without a recorded OID keep empty scalar metrics and no tabular metrics.
						SnmpCustomProps customProps = restService.GetCustomPropertiesOfScalarAndTabulars(ipSysIDList[lstOfIPs2[j]]);
						if (customProps?.snmpPropertyRests?.Count > 0)
						{
							// Scalar properties become an OID-to-property-id map, both converted
							// to strings; ToDictionary throws if two scalar properties share an
							// OID.
							discoveryContext2.ScalarMetrics = customProps.snmpPropertyRests.Where((SnmpPropertyRest x) => x.fieldType == "scalar").Select((SnmpPropertyRest x) => new
							{
								key = x.oid,
								val = x.id
							}).ToDictionary(k => k.key.ToString(), v => v.val.ToString());
							List<SnmpPropertyRest> tabularProps = customProps.snmpPropertyRests.Where((SnmpPropertyRest x) => x.fieldType == "tabular").ToList();
							if (tabularProps?.Count > 0)
							{
								// Tabular properties are grouped by table name; for example, two
								// properties in table T and one in table U give {T: {oid1: id1,
								// oid2: id2}, U: {oid3: id3}}.
								List<string> tableNames = tabularProps.Select((SnmpPropertyRest x) => x.tableName).Distinct().ToList();
								foreach (string tableName in tableNames)
								{
									Dictionary<string, string> value = (from x in tabularProps
										where x.tableName == tableName
										select new
										{
											key = x.oid,
											val = x.id
										}).ToDictionary(k => k.key.ToString(), v => v.val.ToString());
									tabularMetrics.Add(tableName, value);
								}
								// TabularMetrics is assigned only when tabular properties exist;
								// otherwise the context keeps whatever the DTO initialises it to.
								discoveryContext2.TabularMetrics = tabularMetrics;
							}
						}
					}
					goConfigObj.DiscoveryContexts.Add(discoveryContext2);
				}
				string discoveryConfigPath = Common.CreateConfigFileForGo(goConfigObj);
				Shared.Logger.Info("Calling Go Console with argument : " + discoveryConfigPath + " to perform Discovery.");
				List<string> discoveryOutputs = Common.InvokeGoProcessAndWaitForOutput(discoveryConfigPath);
				Shared.Logger.Info($"Go Application Completed task. result count : {discoveryOutputs.Count}");
				int count = discoveryOutputs.Count;
				// A fresh payload per batch: ciList and failedIpMap cover only this batch, while
				// nodesToBeScanned always carries the full input address list.
				DiscoveredDataToSend discoveredDataToSend = new DiscoveredDataToSend();
				discoveredDataToSend.networkId = commandTarget.networkId;
				discoveredDataToSend.uuid = commandTarget.uuid;
				discoveredDataToSend.icmpUpdate = false;
				discoveredDataToSend.scanPurpose = commandTarget.scanPurpose;
				discoveredDataToSend.nodesToBeScanned = lstOfIps;
				discoveredDataToSend.addAssetInCmdb = (commandTarget.addAssetInCmdb == true);
				discoveredDataToSend.pollerId = Shared.PollerId;
				discoveredDataToSend.ciList = new List<object>();
				discoveredDataToSend.failedIpMap = new Dictionary<string, List<string>>();
				// The batch is final only when the cursor has passed the last device and no other
				// credential type remains to be processed.
				if (cursor2 >= snmpDevices.Count && !anyNonSnmpCredExist)
				{
					discoveredDataToSend.finalCall = true;
				}
				dynamic lastOutput = null;
				foreach (string encodedOutputLine2 in discoveryOutputs)
				{
					byte[] bytes2 = Convert.FromBase64String(encodedOutputLine2);
					string json = Encoding.UTF8.GetString(bytes2);
					Shared.Logger.Debug("JSON OUTPUT : " + json);
					JObject jObject2 = JObject.Parse(json);
					// The same JSON is read twice: as a JObject for errors and ipAddress, and as
					// SNMPRoot for the typed ciList, which is treated as empty when missing.
					SNMPRoot snmpRoot = JsonConvert.DeserializeObject<SNMPRoot>(json);
					string errors = Convert.ToString(jObject2["errors"]);
					string ipAddress = Convert.ToString(jObject2["ipAddress"]);
					dynamic type = jObject2["type"];
					foreach (CiListSNMP item in snmpRoot?.ciList ?? new List<CiListSNMP>())
					{
						string existingHostId = "";
						DiscoverDataInput discoverDataInput = new DiscoverDataInput();
						// The duplicate-host check is skipped for update scans and for single or
						// existing asset work types, so those items always reach the ciList
						// branch.
						if (commandTarget.scanPurpose != "update_existing_asset" && commandWorkType != "single_asset_scan" && commandWorkType != "scan_existing_asset")
						{
							discoverDataInput.type = "snmp";
							discoverDataInput.ipAddress = item.ipAddress;
							discoverDataInput.hostName = item.hostName;
							existingHostId = Common.CheckIfHostExistOrNot(discoverDataInput, restService);
						}
						// A host the server already knows goes into failedIpMap instead of ciList;
						// a later item for the same address appends another message and is
						// skipped.
						if (!string.IsNullOrEmpty(existingHostId) && existingHostId?.Length > 1)
						{
							if (discoveredDataToSend.failedIpMap.ContainsKey(discoverDataInput.ipAddress))
							{
								discoveredDataToSend.failedIpMap[discoverDataInput.ipAddress].Add("Custome error message");
								continue;
							}
							discoveredDataToSend.failedIpMap.Add(discoverDataInput.ipAddress, new List<string> { "Host already exist with ID=" + existingHostId });
						}
						else
						{
							// Device type (lower-cased) and vendor are filled in only when the
							// item's system OID is present in the shared maps.
							if (Shared.snmpMAPData.deviceTypeMap.ContainsKey(item.systemOid))
							{
								item.snmpDeviceType = Shared.snmpMAPData.deviceTypeMap[item.systemOid].ToLower();
							}
							if (Shared.snmpMAPData.vendorMap.ContainsKey(item.systemOid))
							{
								item.vendorName = Shared.snmpMAPData.vendorMap[item.systemOid];
							}
							try
							{
								// Any failure of this remote name lookup is ignored, and the name
								// then comes from GetHostNameFromIP, which receives the current
								// name as its second argument.
								item.hostName = SysUtility.GetHostNameOfRemoteMachine(item.ipAddress, "172.16.8.211", "172.16.10.1");
							}
							catch
							{
							}
							item.macAddress = NetworkUtils.GetMacAddressUsingARP(item.ipAddress);
							item.hostName = NetworkUtils.GetHostNameFromIP(item.ipAddress, item.hostName);
							discoveredDataToSend.ciList.Add(item);
						}
					}
					// Any non-empty errors text is replaced by a fixed connection-failure message,
					// and only when the address has no entry yet, so a "Host already exist" entry
					// takes precedence.
					if (!string.IsNullOrEmpty(errors) && !discoveredDataToSend.failedIpMap.ContainsKey(ipAddress))
					{
						errors = $"snmp credential : Retry-0 : Failed to establish connection with {ipAddress}";
						discoveredDataToSend.failedIpMap.Add(ipAddress, new List<string> { errors });
					}
					lastOutput = jObject2;
				}
				// The status update on success is limited to the final batch and to commands
				// without non-SNMP credentials; earlier batches upload silently.
				if (restService.DiscoverDataCompressed(discoveredDataToSend))
				{
					if (!anyNonSnmpCredExist && discoveredDataToSend.finalCall)
					{
						restService.UpdateCommandStatus(config, commandId, "success");
						Shared.Logger.Debug($"Data with CommandId : {commandId} Successfully uploaded to Server.");
					}
				}
				else
				{
					// On a failed upload the serialized payload is stored locally with the command
					// id, network, uuid, scan purpose and a 1/0 flag for CMDB insertion.
					DiscoveryInfo discoveryInfo = new DiscoveryInfo();
					discoveryInfo.jsondata = JsonConvert.SerializeObject(discoveredDataToSend);
					discoveryInfo.commandid = commandId;
					discoveryInfo.networkid = commandTarget.networkId;
					discoveryInfo.uuid = commandTarget.uuid;
					discoveryInfo.scanpurpose = commandTarget.scanPurpose;
					discoveryInfo.addassetincmdb = ((commandTarget.addAssetInCmdb == true) ? 1 : 0);
					Shared.dbManager.InsertIntoDiscoveryTable(discoveryInfo);
					if (!anyNonSnmpCredExist && discoveredDataToSend.finalCall)
					{
						restService.UpdateCommandStatus(config, commandId, "failed");
					}
				}
				// Counts only the items that reached ciList, so addresses recorded in failedIpMap
				// do not add to DiscoveredAssets.
				discoverySummary.DiscoveredAssets += ((discoveredDataToSend.ciList?.Count > 0) ? discoveredDataToSend.ciList.Count : 0);
				if (!anyNonSnmpCredExist)
				{
					discoverySummary.Status = (discoveredDataToSend.finalCall ? "Completed" : "In Progress");
				}
				else
				{
					discoverySummary.Status = "In Progress";
				}
				Shared.Logger.Info($"SNMP Process completed for Command : {commandId}");
			}
		}
		catch (Exception ex)
		{
			Shared.Logger.Error("Error while performing SNMP Discovery. sending failed data to server.ERROR : ", ex);
			// On any exception, a bare final payload with only the scan's ids and address list is
			// sent uncompressed, and the command is marked failed whatever that send returns.
			DiscoveredDataToSend failedData = new DiscoveredDataToSend();
			failedData.finalCall = true;
			failedData.networkId = commandTarget.networkId;
			failedData.uuid = commandTarget.uuid;
			failedData.nodesToBeScanned = lstOfIps;
			bool isSent = restService.DiscoverData(failedData);
			Shared.Logger.Info($"falied discovere data sent successfully : - status  {isSent}");
			restService.UpdateCommandStatus(config, commandId, "failed");
		}
	}

	/// <summary>
	/// Builds the credential profiles for one address: with credId &gt; 0 only that SNMP credential
	/// is used, otherwise every snmp and snmp_v3 credential; v3 credentials add the security user,
	/// upper-cased auth protocol, security level and passphrases decrypted when non-empty.
	/// </summary>
	private List<DiscoveryCredentialProfile> GetDiscoveryCredentialProfileForSNMP(string ip, int credId = 0)
	{
		List<DiscoveryCredentialProfile> profiles = new List<DiscoveryCredentialProfile>();
		try
		{
			List<CredentialsList> credentials = new List<CredentialsList>();
			if (credId > 0)
			{
				// If credId matches no snmp or snmp_v3 credential, the list is empty and the
				// context is sent with no profiles.
				credentials = commandTarget.credentialsList.Where((CredentialsList x) => x.id == credId && (x.discoveryType == "snmp" || x.discoveryType == "snmp_v3")).ToList();
				Shared.Logger.Debug($"Credential Count {credentials?.Count} for : machine {ip}");
			}
			else
			{
				credentials = commandTarget.credentialsList.Where((CredentialsList x) => x.discoveryType == "snmp" || x.discoveryType == "snmp_v3").ToList();
			}
			foreach (CredentialsList item in credentials)
			{
				DiscoveryCredentialProfile discoveryCredentialProfile = new DiscoveryCredentialProfile();
				discoveryCredentialProfile.id = item.id;
				discoveryCredentialProfile.ObjectIp = ip;
				// The port falls back to 161 when the credential has none, matching the context
				// port default.
				discoveryCredentialProfile.port = ((item == null || item.port == null) ? "161" : item.port);
				discoveryCredentialProfile.username = item.userName;
				discoveryCredentialProfile.communityString = item.communityString;
				discoveryCredentialProfile.snmpVer = "snmp";
				if (item.discoveryType == "snmp_v3")
				{
					discoveryCredentialProfile.SnmpSecurityUserName = item.userName;
					discoveryCredentialProfile.snmpVer = "v3";
					discoveryCredentialProfile.SnmpAuthenticationProtocol = item?.authenticationProtocol?.ToUpper();
					discoveryCredentialProfile.SnmpSecurityLevel = item.securityLevel;
					if (!string.IsNullOrEmpty(item.authPassphrase))
					{
						discoveryCredentialProfile.SnmpAuthenticationPassword = CryptoUtil.DecryptStringAES(item.authPassphrase);
					}
					if (!string.IsNullOrEmpty(item.privacyPassphrase))
					{
						discoveryCredentialProfile.privacyPassphrase = CryptoUtil.DecryptStringAES(item.privacyPassphrase ?? "");
					}
				}
				profiles.Add(discoveryCredentialProfile);
			}
		}
		catch (Exception ex)
		{
			Shared.Logger.Error("Error while getting credential List for snmp : ", ex);
		}
		return profiles;
	}

	/// <summary>
	/// Resolves the address list from the network settings, returns a copy through
	/// lstOfTotalMachines, registers the list and the ping results with the server, and creates its
	/// own summary; it then probes all addresses at once and discovers in batches of 5 over the
	/// whole list, checking for a stop request after each batch.
	/// </summary>
	internal void Discover(int commandId, string commandWorkType, List<string> lstOfSNMPDevices, ref List<string> lstOfTotalMachines)
	{
		List<string> list = new List<string>();
		bool anyNonSnmpCredExist = false;
		try
		{
			// Computed and logged only; in this method it has no effect on finalCall or on the
			// command status.
			anyNonSnmpCredExist = AnyNonSnmpCredExist();
			Shared.Logger.Debug($"Any Non SMTP Credential Exist : {anyNonSnmpCredExist}");
			Shared.Logger.Info("Starting SNMP Discovery.");
			Network network = commandTarget.network;
			List<DTO.CredentialsList> snmpCredentials = commandTarget.credentialsList.Where((DTO.CredentialsList x) => x.type == "snmp").ToList();
			// New-asset scans choose the list by ipRangeType: specific_range expands start to end,
			// entire_network expands from the start to the .255 address of its last octet, and any
			// other type uses the domain network list or the network's ipList.
			if (commandTarget.scanPurpose == "scan_new_asset")
			{
				string ipRangeType = commandTarget.network.ipRangeType;
				if (!(ipRangeType == "specific_range"))
				{
					if (!(ipRangeType == "entire_network"))
					{
						if (commandTarget?.network?.networkType == "domain_network")
						{
							list = DiscoveryCommonOperations.GetIpListForDomainNetworkScan(commandTarget, commandTarget.network);
						}
						else if (network.ipList != null && network.ipList.Count > 0)
						{
							list = network.ipList.Select((object x) => Convert.ToString(x)).ToList();
						}
					}
					else
					{
						try
						{
							string ipRangeStart = commandTarget.network.ipRangeStart;
							// The end address keeps everything before the last dot; for example, a
							// start of a.b.c.d gives an end of a.b.c.255, and a start with no dot
							// makes Substring throw, which is logged here and leaves the list
							// empty.
							string ipRangeEnd = ipRangeStart.Substring(0, ipRangeStart.LastIndexOf('.'));
							ipRangeEnd += ".255";
							Shared.Logger.Debug("Getting Ip List between : " + ipRangeStart + " - " + ipRangeEnd);
							list = NetworkUtils.GetAllIpAddress(ipRangeStart, ipRangeEnd);
						}
						catch (Exception ex)
						{
							Shared.Logger.Error("Error while getting ip list for entire network. ", ex);
						}
					}
				}
				else
				{
					list = NetworkUtils.GetAllIpAddress(commandTarget.network.ipRangeStart, commandTarget.network.ipRangeEnd);
				}
			}
			else if ((commandTarget.scanPurpose == "scan_now_asset" || commandTarget.scanPurpose == "update_existing_asset") && commandTarget.existingIpSet != null && commandTarget.existingIpSet.Count > 0)
			{
				list = commandTarget.existingIpSet;
			}
			// Except also removes duplicates, and it produces a new list, so the exclusion never
			// changes existingIpSet.
			if (commandTarget.network?.excludeIpListInScan?.Count > 0)
			{
				list = list.Except(commandTarget.network.excludeIpListInScan).ToList();
			}
			// The caller receives a copy, so later changes to list are not seen through
			// lstOfTotalMachines.
			lstOfTotalMachines = list.ToList();
			IPDataInput iPDataInput = new IPDataInput();
			iPDataInput.networkId = commandTarget.networkId;
			iPDataInput.uuid = commandTarget.uuid;
			iPDataInput.nodesToBeScanned = null;
			iPDataInput.icmpUpdate = false;
			iPDataInput.scanPurpose = commandTarget.scanPurpose;
			iPDataInput.addAssetInCmdb = commandTarget.addAssetInCmdb;
			iPDataInput.pollerId = Shared.PollerId;
			iPDataInput.nodesToBeScanned = list;
			// The full address list is registered before any probing, and the summary is created
			// with its count as the total.
			restService.InsertIPData(iPDataInput);
			DiscoveryCommonOperations.PrepareAndInsertSummary(commandTarget, out var summary, list.Count, "Discovery");
			PingableAssetInput pingableAssetInput = new PingableAssetInput();
			pingableAssetInput.networkId = commandTarget.networkId;
			pingableAssetInput.uuid = commandTarget.uuid;
			pingableAssetInput.icmpUpdate = true;
			pingableAssetInput.scanPurpose = commandTarget.scanPurpose;
			pingableAssetInput.addAssetInCmdb = commandTarget.addAssetInCmdb;
			pingableAssetInput.pollerId = Shared.PollerId;
			pingableAssetInput.nodesToBeScanned = list;
			// Pingable addresses are sent with icmpUpdate set to true, and the result of this
			// upload is not checked.
			pingableAssetInput.ciList = NetworkUtils.GetPingableIpsFromList(list, "SnmpCI");
			restService.DiscoverDataCompressed(pingableAssetInput);
			Dictionary<string, string> ipSysIDList = new Dictionary<string, string>();
			GoConfigObj goConfigObj = new GoConfigObj();
			goConfigObj.uuid = commandTarget.uuid;
			goConfigObj.networkId = commandTarget.networkId;
			goConfigObj.DiscoveryContexts = new List<DiscoveryContext>();
			// Probe contexts in this method carry no credential profiles.
			for (int i = 0; i < list.Count; i++)
			{
				DiscoveryContext discoveryContext = new DiscoveryContext();
				discoveryContext.uuid = commandTarget.uuid;
				discoveryContext.networkId = commandTarget.networkId;
				discoveryContext.pollerId = Shared.PollerId;
				discoveryContext.port = ((snmpCredentials == null || snmpCredentials.Count == 0 || snmpCredentials[0].port == null) ? "161" : snmpCredentials[0].port);
				discoveryContext.DiscoveryType = "snmpip";
				discoveryContext.ObjectIp = list[i];
				goConfigObj.DiscoveryContexts.Add(discoveryContext);
			}
			string goConfigPath = Common.CreateConfigFileForGo(goConfigObj);
			Shared.Logger.Info("Calling Go Console with argument : " + goConfigPath + " to perform System Oids Scan..");
			// A single Go run probes every address, unlike the batched probe in DiscoverUpdated.
			List<string> probeOutputs = Common.InvokeGoProcessAndWaitForOutput(goConfigPath);
			Shared.Logger.Info($"Go Application Completed task. result count : {probeOutputs.Count}");
			foreach (string encodedOutputLine in probeOutputs)
			{
				byte[] bytes = Convert.FromBase64String(encodedOutputLine);
				string json = Encoding.UTF8.GetString(bytes);
				JObject jObject = JObject.Parse(json);
				string ipAddress = Convert.ToString(jObject["ipAddress"]);
				string status = Convert.ToString(jObject["status"]);
				string systemOid = Convert.ToString(jObject["systemOid"]);
				if (status == "1")
				{
					lstOfSNMPDevices.Add(ipAddress);
					// Dictionary.Add throws on an address reported twice, which sends control to
					// the catch and fails the command.
					ipSysIDList.Add(ipAddress, systemOid);
				}
			}
			int batchSize = 5;
			int cursor = 0;
			// Batches cover the whole list, not only responders; addresses without a recorded
			// system OID are still sent with empty scalar metrics.
			while (cursor < list.Count || cursor == 0)
			{
				List<string> lstOfIPs = list.Skip(cursor).Take(batchSize).ToList();
				cursor += batchSize;
				goConfigObj.DiscoveryContexts = new List<DiscoveryContext>();
				for (int j = 0; j < lstOfIPs.Count; j++)
				{
					DiscoveryContext discoveryContext2 = new DiscoveryContext();
					discoveryContext2.uuid = commandTarget.uuid;
					discoveryContext2.networkId = commandTarget.networkId;
					discoveryContext2.pollerId = Shared.PollerId;
					discoveryContext2.port = ((snmpCredentials == null || snmpCredentials.Count == 0 || snmpCredentials[0].port == null) ? "161" : snmpCredentials[0].port);
					discoveryContext2.DiscoveryType = "snmp";
					discoveryContext2.ObjectIp = lstOfIPs[j];
					discoveryContext2.ScalarMetrics = new Dictionary<string, string>();
					Dictionary<string, Dictionary<string, string>> tabularMetrics = new Dictionary<string, Dictionary<string, string>>();
					if (ipSysIDList.ContainsKey(lstOfIPs[j]))
					{
						SnmpCustomProps customProps = restService.GetCustomPropertiesOfScalarAndTabulars(ipSysIDList[lstOfIPs[j]]);
						if (customProps != null)
						{
							if (customProps.snmpPropertyRests?.Count > 0)
							{
								discoveryContext2.ScalarMetrics = customProps.snmpPropertyRests.Where((SnmpPropertyRest x) => x.fieldType == "scalar").Select((SnmpPropertyRest x) => new
								{
									key = x.oid,
									val = x.id
								}).ToDictionary(k => k.key.ToString(), v => v.val.ToString());
								List<SnmpPropertyRest> tabularProps = customProps.snmpPropertyRests.Where((SnmpPropertyRest x) => x.fieldType == "tabular").ToList();
								if (tabularProps?.Count > 0)
								{
									List<string> tableNames = tabularProps.Select((SnmpPropertyRest x) => x.tableName).Distinct().ToList();
									foreach (string tableName in tableNames)
									{
										Dictionary<string, string> value = (from x in tabularProps
											where x.tableName == tableName
											select new
											{
												key = x.oid,
												val = x.id
											}).ToDictionary(k => k.key.ToString(), v => v.val.ToString());
										tabularMetrics.Add(tableName, value);
									}
									discoveryContext2.TabularMetrics = tabularMetrics;
								}
							}
						}
					}
					goConfigObj.DiscoveryContexts.Add(discoveryContext2);
				}
				string discoveryConfigPath = Common.CreateConfigFileForGo(goConfigObj);
				Shared.Logger.Info("Calling Go Console with argument : " + discoveryConfigPath + " to perform Discovery.");
				List<string> discoveryOutputs = Common.InvokeGoProcessAndWaitForOutput(discoveryConfigPath);
				Shared.Logger.Info($"Go Application Completed task. result count : {discoveryOutputs.Count}");
				int count = discoveryOutputs.Count;
				DiscoveredDataToSend discoveredDataToSend = new DiscoveredDataToSend();
				discoveredDataToSend.networkId = commandTarget.networkId;
				discoveredDataToSend.uuid = commandTarget.uuid;
				discoveredDataToSend.icmpUpdate = false;
				discoveredDataToSend.scanPurpose = commandTarget.scanPurpose;
				discoveredDataToSend.nodesToBeScanned = list;
				discoveredDataToSend.addAssetInCmdb = (commandTarget.addAssetInCmdb == true);
				discoveredDataToSend.pollerId = Shared.PollerId;
				discoveredDataToSend.ciList = new List<object>();
				discoveredDataToSend.failedIpMap = new Dictionary<string, List<string>>();
				// finalCall is set before the output loop, so a last batch that yields no output
				// lines, or an empty address list, is still uploaded as final.
				if (cursor >= list.Count)
				{
					discoveredDataToSend.finalCall = true;
				}
				dynamic lastOutput = null;
				foreach (string encodedOutputLine2 in discoveryOutputs)
				{
					byte[] bytes2 = Convert.FromBase64String(encodedOutputLine2);
					string json = Encoding.UTF8.GetString(bytes2);
					Shared.Logger.Debug("JSON OUTPUT : " + json);
					JObject jObject2 = JObject.Parse(json);
					SNMPRoot snmpRoot = JsonConvert.DeserializeObject<SNMPRoot>(json);
					string errors = Convert.ToString(jObject2["errors"]);
					string ipAddress = Convert.ToString(jObject2["ipAddress"]);
					dynamic type = jObject2["type"];
					foreach (CiListSNMP item in snmpRoot?.ciList ?? new List<CiListSNMP>())
					{
						string existingHostId = "";
						DiscoverDataInput discoverDataInput = new DiscoverDataInput();
						// Unlike the other two methods, type is not set on the lookup input before
						// the existence check.
						if (commandTarget.scanPurpose != "update_existing_asset" && commandWorkType != "single_asset_scan" && commandWorkType != "scan_existing_asset")
						{
							discoverDataInput.ipAddress = item.ipAddress;
							discoverDataInput.hostName = item.hostName;
							existingHostId = Common.CheckIfHostExistOrNot(discoverDataInput, restService);
						}
						if (!string.IsNullOrEmpty(existingHostId) && existingHostId?.Length > 1)
						{
							if (discoveredDataToSend.failedIpMap.ContainsKey(discoverDataInput.ipAddress))
							{
								discoveredDataToSend.failedIpMap[discoverDataInput.ipAddress].Add("Custome error message");
								continue;
							}
							discoveredDataToSend.failedIpMap.Add(discoverDataInput.ipAddress, new List<string> { "Host already exist with ID=" + existingHostId });
						}
						else
						{
							if (Shared.snmpMAPData.deviceTypeMap.ContainsKey(item.systemOid))
							{
								item.snmpDeviceType = Shared.snmpMAPData.deviceTypeMap[item.systemOid].ToLower();
							}
							if (Shared.snmpMAPData.vendorMap.ContainsKey(item.systemOid))
							{
								item.vendorName = Shared.snmpMAPData.vendorMap[item.systemOid];
							}
							try
							{
								item.hostName = SysUtility.GetHostNameOfRemoteMachine(item.ipAddress, "172.16.8.211", "172.16.10.1");
							}
							catch
							{
							}
							// The MAC address comes from ARP; this method keeps the host name from
							// the remote lookup and does not call GetHostNameFromIP.
							item.macAddress = NetworkUtils.GetMacAddressUsingARP(item.ipAddress);
							discoveredDataToSend.ciList.Add(item);
						}
					}
					if (!string.IsNullOrEmpty(errors) && !discoveredDataToSend.failedIpMap.ContainsKey(ipAddress))
					{
						errors = $"snmp credential : Retry-0 : Failed to establish connection with {ipAddress}";
						discoveredDataToSend.failedIpMap.Add(ipAddress, new List<string> { errors });
					}
					lastOutput = jObject2;
				}
				if (restService.DiscoverDataCompressed(discoveredDataToSend))
				{
					// Success or failure is recorded on the final batch whether or not non-SNMP
					// credentials exist.
					if (discoveredDataToSend.finalCall)
					{
						restService.UpdateCommandStatus(config, commandId, "success");
						Shared.Logger.Debug($"Data with CommandId : {commandId} Successfully uploaded to Server.");
					}
				}
				else
				{
					DiscoveryInfo discoveryInfo = new DiscoveryInfo();
					discoveryInfo.jsondata = JsonConvert.SerializeObject(discoveredDataToSend);
					discoveryInfo.commandid = commandId;
					discoveryInfo.networkid = commandTarget.networkId;
					discoveryInfo.uuid = commandTarget.uuid;
					discoveryInfo.scanpurpose = commandTarget.scanPurpose;
					discoveryInfo.addassetincmdb = ((commandTarget.addAssetInCmdb == true) ? 1 : 0);
					Shared.dbManager.InsertIntoDiscoveryTable(discoveryInfo);
					if (discoveredDataToSend.finalCall)
					{
						restService.UpdateCommandStatus(config, commandId, "failed");
					}
				}
				summary.DiscoveredAssets += ((discoveredDataToSend.ciList?.Count > 0) ? discoveredDataToSend.ciList.Count : 0);
				summary.Status = (discoveredDataToSend.finalCall ? "Completed" : "In Progress");
				// UpdateScanSummary persists the counts and reports whether a stop was requested
				// for this scan.
				DiscoveryCommonOperations.UpdateScanSummary(summary, out var scanIsStopped, discoveredDataToSend.finalCall);
				if (scanIsStopped)
				{
					Shared.Logger.Debug("Stop Request Received hence stopping Discovery process.");
					discoveredDataToSend.ciList = new List<object>();
					discoveredDataToSend.finalCall = true;
					if (restService.DiscoverDataCompressed(discoveredDataToSend) && discoveredDataToSend.finalCall)
					{
						restService.UpdateCommandStatus(config, commandId, "success");
						Shared.Logger.Debug($"Data with CommandId : {commandId} Successfully uploaded to Server.");
					}
					break;
				}
				Shared.Logger.Info($"Process completed for Command : {commandId}");
			}
		}
		catch (Exception ex)
		{
			Shared.Logger.Error("Error while performing SNMP Discovery. sending failed data to server.ERROR : ", ex);
			DiscoveredDataToSend failedData = new DiscoveredDataToSend();
			failedData.finalCall = true;
			failedData.networkId = commandTarget.networkId;
			failedData.uuid = commandTarget.uuid;
			failedData.nodesToBeScanned = list;
			bool isSent = restService.DiscoverData(failedData);
			Shared.Logger.Info($"falied discovere data sent successfully : - status  {isSent}");
			restService.UpdateCommandStatus(config, commandId, "failed");
		}
	}

	/// <summary>
	/// True when any credential has a discoveryType other than snmp or snmp_v3; a null list or an
	/// exception gives false, which lets the SNMP methods treat their last batch as final.
	/// </summary>
	private bool AnyNonSnmpCredExist()
	{
		try
		{
			return commandTarget.credentialsList?.Any((DTO.CredentialsList x) => x.discoveryType != "snmp" && x.discoveryType != "snmp_v3") ?? false;
		}
		catch (Exception ex)
		{
			Shared.Logger.Error("Error while checking any no snmp exist. ", ex);
			return false;
		}
	}

	/// <summary>
	/// Returns the skeleton of a batch payload with empty ciList and failedIpMap and icmpUpdate
	/// false; nodesToBeScanned is whatever list the caller passes, which is the responder list in
	/// DiscoverUpdatedRefactored.
	/// </summary>
	private DiscoveredDataToSend GetInitialObjectOfDiscoveredData(ResolveCommandTarget commandTarget, List<string> lstOfIpsinRange, int currentPos)
	{
		DiscoveredDataToSend discoveredDataToSend = new DiscoveredDataToSend();
		try
		{
			discoveredDataToSend.networkId = commandTarget.networkId;
			discoveredDataToSend.uuid = commandTarget.uuid;
			discoveredDataToSend.icmpUpdate = false;
			discoveredDataToSend.scanPurpose = commandTarget.scanPurpose;
			discoveredDataToSend.nodesToBeScanned = lstOfIpsinRange;
			discoveredDataToSend.addAssetInCmdb = (commandTarget.addAssetInCmdb == true);
			discoveredDataToSend.pollerId = Shared.PollerId;
			discoveredDataToSend.ciList = new List<object>();
			discoveredDataToSend.failedIpMap = new Dictionary<string, List<string>>();
		}
		catch (Exception ex)
		{
			Shared.Logger.Error("Error while Getting Initial Object of Discovered Data.", ex);
		}
		return discoveredDataToSend;
	}

	/// <summary>
	/// Runs the same two phases as DiscoverUpdated, but with credentials set once per PluginConfig
	/// rather than per context, contexts holding only the address and metrics, each output line
	/// read as one CiListSNMP, host name and MAC looked up only when missing, and a fallback that
	/// marks every address failed when nothing responds.
	/// </summary>
	internal void DiscoverUpdatedRefactored(int commandId, string commandWorkType, List<string> lstOfSNMPDevices, List<string> lstOfIps, DiscoverySummary discoverySummary)
	{
		bool anyNonSnmpCredExist = false;
		try
		{
			var discoveryCommonOperations = new DiscoveryCommonOperations(commandTarget, restService);
			anyNonSnmpCredExist = AnyNonSnmpCredExist();
			Shared.Logger.Debug($"Any Non SMTP Credential Exist : {anyNonSnmpCredExist}");
			Shared.Logger.Info("Starting SNMP Discovery.");
			Network network = commandTarget.network;
			var pluginConfig = new PluginConfig();
			// Probe profiles are stamped "snmpip" and shared by every context; no per-address
			// credential id is applied in this method.
			pluginConfig.DiscoveryCredentialProfiles = GetCredentialProfilesRefactored(commandTarget, "snmpip");

			Dictionary<string, string> ipSysIDList = new Dictionary<string, string>();
			Dictionary<string, int> ipCredIDList = new Dictionary<string, int>();
			int batchSize = BatchConfig.BATCH_SIZE;
			int cursor = 0;

			while (cursor <= lstOfIps.Count)
			{
				pluginConfig.DiscoveryContexts = new List<IDiscoveryContext>();
				List<string> lstOfIPs = lstOfIps.Skip(cursor).Take(batchSize).ToList();
				cursor += batchSize;
				Shared.Logger.Debug($"SNMP_OID Current cursor position : {cursor}");

				// Probe contexts carry only the address; credentials and the remaining settings
				// come from pluginConfig.
				pluginConfig.DiscoveryContexts.AddRange(lstOfIPs.Select(x => new DiscoveryContextRefactored() { ObjectIp = x  }));
				string goConfigPath = Common.CreateConfigFileForGo(pluginConfig);
				Shared.Logger.Info("Calling Go Console with argument : " + goConfigPath + " to perform System Oids Scan..");
				List<string> encodedOutputs = Common.InvokeGoProcessAndWaitForOutput(goConfigPath);
				Shared.Logger.Info($"Go Application Completed task. result count : {encodedOutputs.Count}");
				for(int indxEncodedOutputLine = 0; indxEncodedOutputLine < encodedOutputs.Count; indxEncodedOutputLine++)
				{
					// GetJsonStringFromGoResult turns each output line into the JSON text parsed
					// here.
					string result = discoveryCommonOperations.GetJsonStringFromGoResult(encodedOutputs[indxEncodedOutputLine]);
					JObject jObject = JObject.Parse(result);
					string ipAddress = jObject.GetValueFromJsonProperty("ipAddress");
					string status = jObject.GetValueFromJsonProperty("status");
					string systemOid = jObject.GetValueFromJsonProperty("systemOid");
					if (status == "1")
					{
						lstOfSNMPDevices.Add(ipAddress);
						ipSysIDList.Add(ipAddress, systemOid);
						// The credential id is recorded in ipCredIDList, but the discovery phase
						// below reuses the full credential list for every address.
						int.TryParse(jObject.GetValueFromJsonProperty("id"), out var credId);
						Shared.Logger.Debug($"Credential Id for ip : {ipAddress} is {credId}");
						if (credId > 0)
						{
							ipCredIDList.Add(ipAddress, credId);
						}
					}
				}
			}

			// Unlike DiscoverUpdated, the discovery batches use BatchConfig.BATCH_SIZE rather than
			// 5.
			int batchSize2 = BatchConfig.BATCH_SIZE;
			int cursor2 = 0;
			List<string> snmpDevices = lstOfIps.Intersect(lstOfSNMPDevices).ToList();
			Shared.Logger.Debug($"SNMP Devices To Discover. : {snmpDevices?.Count}");
			while (cursor2 < snmpDevices.Count || cursor2 == 0)
			{
				List<string> lstOfIPs2 = snmpDevices.Skip(cursor2).Take(batchSize2).ToList();
				cursor2 += batchSize2;
				pluginConfig.DiscoveryContexts = new List<IDiscoveryContext>();
				// Profiles are rebuilt and stamped "snmp" for every batch.
				pluginConfig.DiscoveryCredentialProfiles = GetCredentialProfilesRefactored(commandTarget, "snmp");
				Shared.Logger.Debug($"SNMP Current cursor position : {cursor2}");
				for(int i = 0; i < lstOfIPs2.Count; i++)
				{
					var discoveryContext = new DiscoveryContextRefactored();
					discoveryContext.ObjectIp = lstOfIPs2[i];
					discoveryContext.ScalarMetrics = new Dictionary<string, string>();
					Dictionary<string, Dictionary<string, string>> tabularMetrics = new Dictionary<string, Dictionary<string, string>>();
					if (ipSysIDList.ContainsKey(lstOfIPs2[i]))
					{
						SnmpCustomProps customProps = restService.GetCustomPropertiesOfScalarAndTabulars(ipSysIDList[lstOfIPs2[i]]);
						if (customProps != null)
						{
							if (customProps.snmpPropertyRests?.Count > 0)
							{
								discoveryContext.ScalarMetrics = customProps.snmpPropertyRests.Where((SnmpPropertyRest x) => x.fieldType == "scalar").Select((SnmpPropertyRest x) => new
								{
									key = x.oid,
									val = x.id
								}).ToDictionary(k => k.key.ToString(), v => v.val.ToString());
								List<SnmpPropertyRest> tabularProps = customProps.snmpPropertyRests.Where((SnmpPropertyRest x) => x.fieldType == "tabular").ToList();
								if (tabularProps?.Count > 0)
								{
									List<string> tableNames = tabularProps.Select((SnmpPropertyRest x) => x.tableName).Distinct().ToList();
									foreach (string tableName in tableNames)
									{
										Dictionary<string, string> value = (from x in tabularProps
											where x.tableName == tableName
											select new
											{
												key = x.oid,
												val = x.id
											}).ToDictionary(k => k.key.ToString(), v => v.val.ToString());
										tabularMetrics.Add(tableName, value);
									}
									discoveryContext.TabularMetrics = tabularMetrics;
								}
							}
						}
					}
					pluginConfig.DiscoveryContexts.Add(discoveryContext);
				}
				string discoveryConfigPath = Common.CreateConfigFileForGo(pluginConfig);
				Shared.Logger.Info("Calling Go Console with argument : " + discoveryConfigPath + " to perform Discovery.");
				List<string> discoveryOutputs = Common.InvokeGoProcessAndWaitForOutput(discoveryConfigPath);
				Shared.Logger.Info($"Go Application Completed task. result count : {discoveryOutputs.Count}");
				int count = discoveryOutputs.Count;
				// Payload skeleton for this batch; its nodesToBeScanned is the responder list
				// rather than the full input list.
				DiscoveredDataToSend currentDiscoveredResult = GetInitialObjectOfDiscoveredData(commandTarget, snmpDevices, cursor2);
				if (cursor2 >= snmpDevices.Count && !anyNonSnmpCredExist)
				{
					currentDiscoveredResult.finalCall = true;
				}
				foreach (string encodedOutputLine in discoveryOutputs)
				{
					string result = discoveryCommonOperations.GetJsonStringFromGoResult(encodedOutputLine);
					Shared.Logger.Debug("JSON OUTPUT : " + result);
					JObject jObject2 = JObject.Parse(result);
					string errors = jObject2.GetValueFromJsonProperty("errors");
					string ipAddress = jObject2.GetValueFromJsonProperty("ipAddress");
					// Each output line deserializes straight into one item, unlike the SNMPRoot
					// wrapper with its ciList used by the other two methods.
					CiListSNMP item = JsonConvert.DeserializeObject<CiListSNMP>(result);
					string existingHostId = "";
					DiscoverDataInput discoverDataInput = new DiscoverDataInput();
					if (commandTarget.scanPurpose != "update_existing_asset" && commandWorkType != "single_asset_scan" && commandWorkType != "scan_existing_asset")
					{
						discoverDataInput.type = "snmp";
						discoverDataInput.ipAddress = item?.ipAddress ?? "";
						discoverDataInput.hostName = item?.hostName ?? "" ;
						existingHostId = Common.CheckIfHostExistOrNot(discoverDataInput, restService);
					}
					// For a host that already exists, a repeated address appends the
					// connection-failure text and a new one records the existing host id; the
					// unbraced else covers only the Add.
					if (!string.IsNullOrEmpty(existingHostId) && existingHostId?.Length > 1)
					{
						if (currentDiscoveredResult.failedIpMap.ContainsKey(discoverDataInput.ipAddress))
						{
							currentDiscoveredResult.failedIpMap[discoverDataInput.ipAddress].Add(string.Format("snmp credential : Retry-0 : Failed to establish connection with {0}", ipAddress));
						} else 
						currentDiscoveredResult.failedIpMap.Add(discoverDataInput.ipAddress, new List<string> { string.Format("Host already exist with ID={0}", existingHostId) });
					}
					else
					{
						// Null-conditional lookups let a missing map, or a missing device-type or
						// vendor map, skip enrichment without throwing.
						if (Shared.snmpMAPData?.deviceTypeMap?.ContainsKey(item.systemOid) ?? false)
						{
							item.snmpDeviceType = Shared.snmpMAPData.deviceTypeMap[item.systemOid].ToLower();
						}
						if (Shared.snmpMAPData?.vendorMap?.ContainsKey(item.systemOid) ?? false)
						{
							item.vendorName = Shared.snmpMAPData.vendorMap[item.systemOid];
						}
						try
						{
							// The remote lookup runs only when the output carried no host name,
							// and any failure is ignored.
							if(string.IsNullOrEmpty(item.hostName))
								item.hostName = SysUtility.GetHostNameOfRemoteMachine(item.ipAddress, "172.16.8.211", "172.16.10.1");
						}
						catch
						{
						}
						// ARP is consulted only when the output had no MAC address.
						if (string.IsNullOrEmpty(item.macAddress)) 
							item.macAddress = NetworkUtils.GetMacAddressUsingARP(item.ipAddress);
						item.hostName = NetworkUtils.GetHostNameFromIP(item.ipAddress, item.hostName);
						currentDiscoveredResult.ciList.Add(item);
					}
					if (!string.IsNullOrEmpty(errors) && !currentDiscoveredResult.failedIpMap.ContainsKey(ipAddress))
					{
						errors = $"snmp credential : Retry-0 : Failed to establish connection with {ipAddress}";
						currentDiscoveredResult.failedIpMap.Add(ipAddress, new List<string> { errors });
					}
				}
				// handle major failure cases like all ips fails and sends 0 output
				if (!anyNonSnmpCredExist && discoveryOutputs?.Count == 0 && snmpDevices?.Count == 0)
				{
					// TryAdd leaves existing entries untouched; for example, three input addresses
					// with no responders give three entries, each with the connection-failure
					// text.
					foreach(string ip in lstOfIps)
					{
						currentDiscoveredResult.failedIpMap.TryAdd(ip, new List<string> { string.Format("snmp credential : Retry-0 : Failed to establish connection with {0}", ip) });
					}
				}
				// As in DiscoverUpdated, a successful upload sets the status only on the final
				// batch and only when no non-SNMP credential exists; a failed one is stored
				// locally.
				if (restService.DiscoverDataCompressed(currentDiscoveredResult))
				{
					if (!anyNonSnmpCredExist && currentDiscoveredResult.finalCall)
					{
						restService.UpdateCommandStatus(config, commandId, "success");
						Shared.Logger.Debug($"Data with CommandId : {commandId} Successfully uploaded to Server.");
					}
				}
				else
				{
					DiscoveryInfo discoveryInfo = new DiscoveryInfo();
					discoveryInfo.jsondata = JsonConvert.SerializeObject(currentDiscoveredResult);
					discoveryInfo.commandid = commandId;
					discoveryInfo.networkid = commandTarget.networkId;
					discoveryInfo.uuid = commandTarget.uuid;
					discoveryInfo.scanpurpose = commandTarget.scanPurpose;
					discoveryInfo.addassetincmdb = ((commandTarget.addAssetInCmdb == true) ? 1 : 0);
					Shared.dbManager.InsertIntoDiscoveryTable(discoveryInfo);
					if (!anyNonSnmpCredExist && currentDiscoveredResult.finalCall)
					{
						restService.UpdateCommandStatus(config, commandId, "failed");
					}
				}
				discoverySummary.DiscoveredAssets += ((currentDiscoveredResult.ciList?.Count > 0) ? currentDiscoveredResult.ciList.Count : 0);
				// With other credential types still to run, the summary stays "In Progress" even
				// after the last SNMP batch.
				if (!anyNonSnmpCredExist)
				{
					discoverySummary.Status = (currentDiscoveredResult.finalCall ? "Completed" : "In Progress");
				}
				else
				{
					discoverySummary.Status = "In Progress";
				}
				Shared.Logger.Info($"SNMP Process completed for Command : {commandId}");
			}
		}
		catch (Exception ex)
		{
			Shared.Logger.Error($"Error while performing SNMP Discovery. sending failed data to server.ERROR : ", ex);
			DiscoveredDataToSend failedData = new DiscoveredDataToSend();
			failedData.finalCall = true;
			failedData.networkId = commandTarget.networkId;
			failedData.uuid = commandTarget.uuid;
			failedData.nodesToBeScanned = lstOfIps;
			bool isSent = restService.DiscoverData(failedData);
			Shared.Logger.Info($"falied discovere data sent successfully : - status  {isSent}");
			restService.UpdateCommandStatus(config, commandId, "failed");
		}
	}
	/// <summary>
	/// Builds one profile per snmp or snmp_v3 credential, with no address and no id filter, and
	/// stamps each with the given discovery type; v3 fields and passphrase decryption follow
	/// GetDiscoveryCredentialProfileForSNMP.
	/// </summary>
	private List<DiscoveryCredentialProfile> GetCredentialProfilesRefactored(ResolveCommandTarget commandTarget, string discoveryType = "snmp")
	{
		List<DiscoveryCredentialProfile> profiles = new List<DiscoveryCredentialProfile>();
		try
		{
			// A null credential list throws here and is caught below, so the method returns an
			// empty list.
			var credentialsList = commandTarget.credentialsList.Where((CredentialsList x) => x.discoveryType == "snmp" || x.discoveryType == "snmp_v3").ToList();
			foreach (CredentialsList item in credentialsList)
			{
				DiscoveryCredentialProfile discoveryCredentialProfile = new DiscoveryCredentialProfile();
				discoveryCredentialProfile.id = item.id;
				discoveryCredentialProfile.port = ((item == null || item.port == null) ? "161" : item.port);
				discoveryCredentialProfile.username = item.userName;
				discoveryCredentialProfile.communityString = item.communityString;
				discoveryCredentialProfile.snmpVer = "snmp";
				discoveryCredentialProfile.DiscoveryType = discoveryType;
				if (item.discoveryType == "snmp_v3")
				{
					discoveryCredentialProfile.SnmpSecurityUserName = item.userName;
					discoveryCredentialProfile.snmpVer = "v3";
					discoveryCredentialProfile.SnmpAuthenticationProtocol = item?.authenticationProtocol?.ToUpper();
					discoveryCredentialProfile.SnmpSecurityLevel = item.securityLevel;
					if (!string.IsNullOrEmpty(item.authPassphrase))
					{
						discoveryCredentialProfile.SnmpAuthenticationPassword = CryptoUtil.DecryptStringAES(item.authPassphrase);
					}
					if (!string.IsNullOrEmpty(item.privacyPassphrase))
					{
						discoveryCredentialProfile.privacyPassphrase = CryptoUtil.DecryptStringAES(item.privacyPassphrase ?? "");
					}
				}
				profiles.Add(discoveryCredentialProfile);
			}
		}
		catch (Exception ex)
		{
			Shared.Logger.Error("Error while getting credential List for snmp : ", ex);
		}
		return profiles;
	}
}
