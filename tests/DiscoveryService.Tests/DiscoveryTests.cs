/*
 * Runs discovery commands end to end. Start queues a DiscoveryCommandTarget at the stub central
 * server with a unique uuid and scan name, and the service's command loop runs it through the
 * engine stub. Finish waits for the command's last PATCH, and the test then checks the uploads
 * recorded for that uuid and the discoverysummary row for that scan name. The constructor places
 * the engine at the stub's pattern-executor download path. Some tests change discoverysummary or
 * read discoveryinfo directly with SQLite while a scan runs. Others make the stub refuse uploads
 * with Central.Fail and drain leftover failures so later tests do not meet them.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json.Nodes;

namespace DiscoveryService.Tests
{
    /// <summary>
    /// Discovery commands queued at the central stand-in, run by the service's own
    /// command loop through the engine stand-in (stubs/Discovery), which the stand-in server also
    /// serves as pattern-executor with its SHA-256.
    /// </summary>
    [Collection("service")]
    public class DiscoveryTests
    {
        private static readonly string Engine = Path.Combine(ServiceFixture.Stubs, "Discovery", "Discovery.exe");
        private readonly ServiceFixture _service;
        private CentralServer Central => _service.Central;

        public DiscoveryTests(ServiceFixture service)
        {
            _service = service;
            // The served file is named bit_64 and sits under
            // files/discovery/download/pattern-executor/windows in the stub's data folder.
            string served = Path.Combine(Central.DataDir, "files", "discovery", "download", "pattern-executor", "windows", "bit_64");
            Directory.CreateDirectory(Path.GetDirectoryName(served));
            // xUnit builds this class for each test, so the copy happens only the first time for
            // each data folder.
            if (!File.Exists(served)) File.Copy(Engine, served);
        }

        /// <summary>
        /// Shared across instances and bumped with Interlocked, so every command gets its own n.
        /// </summary>
        private static int _next;
        private static readonly object Range12 = new { networkType = "ip_network", ipRangeType = "specific_range", ipRangeStart = "127.0.0.1", ipRangeEnd = "127.0.0.2" };

        /// <summary>
        /// Queues a command with a DiscoveryCommandTarget over the given network (its name made
        /// unique) and credentials; returns the target's uuid, the scan name and the command id.
        /// </summary>
        private async Task<(string Uuid, string Name, int Id)> Start(string workType, object network, object credentials = null,
            Dictionary<string, object> extra = null)
        {
            // n appears in the uuid and in networkId (100 + n). For example, the third command
            // gets a uuid starting d-3- and networkId 103.
            int n = Interlocked.Increment(ref _next);
            string uuid = $"d-{n}-{Guid.NewGuid():N}";
            var networkNode = Node(network).AsObject();
            // The scan name carries the uuid, so Summary(name) finds only this command's row.
            networkNode["name"] = $"scan-{uuid}";
            var target = new JsonObject
            {
                ["type"] = "DiscoveryCommandTarget", ["uuid"] = uuid, ["networkId"] = 100 + n,
                ["scanPurpose"] = workType, ["network"] = networkNode, ["credentialsList"] = Node(credentials),
            };
            // Extra keys such as existingIpSet and assetId are added to the target, replacing any
            // key of the same name.
            foreach (var kv in extra ?? new()) target[kv.Key] = Node(kv.Value);
            var command = await Central.Queue(new JsonObject { ["workType"] = workType, ["target"] = target });
            return (uuid, $"scan-{uuid}", command["id"]!.GetValue<int>());
        }

        /// <summary>
        /// Serializing and then parsing turns anonymous objects and arrays into JsonNode. Null
        /// stays null, so a missing credential list is sent as JSON null.
        /// </summary>
        private static JsonNode Node(object value) => value == null ? null : JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(value));

        /// <summary>
        /// Waits for the command's last PATCH (success or failed) and returns its state.
        /// </summary>
        private async Task<string> Finish(int id, int seconds = 90)
        {
            // The body must hold success, or failed in quotes as a JSON string; the earlier
            // received acknowledgement matches neither. Waits up to seconds, 90 by default.
            var patch = await Central.WaitFor($"/api/pollercommand/{id}", r => r["path"]!.ToString() == $"/api/pollercommand/{id}"
                && r["body"]!.ToString() is var b && (b.Contains("success") || b.Contains("\"failed\"")), seconds);
            return CentralServer.Body(patch)!["state"]!.ToString();
        }

        private async Task<(string Uuid, string State, string Name)> Run(string workType, object network, object credentials = null,
            Dictionary<string, object> extra = null)
        {
            var (uuid, name, id) = await Start(workType, network, credentials, extra);
            return (uuid, await Finish(id), name);
        }

        /// <summary>
        /// Parsed bodies of every recorded request to path that mention uuid, in record order.
        /// </summary>
        private async Task<List<JsonNode>> Uploads(string path, string uuid) =>
            (await Central.Requests(path)).Where(r => r["body"]!.ToString().Contains(uuid)).Select(r => CentralServer.Body(r)).ToList();

        /// <summary>
        /// Read through the service's shared DbManager.
        /// </summary>
        private static DiscoverySummary Summary(string name) => Shared.dbManager.GetDiscoverySummary(name);

        [Fact]
        public async Task PingSweepSendsIpDataAndPingableAssetsThenSucceeds()
        {
            // Three addresses, .1 to .3, with an empty credential list.
            var (uuid, state, name) = await Run("ping_available_asset",
                new { networkType = "ip_network", ipRangeType = "specific_range", ipRangeStart = "127.0.0.1", ipRangeEnd = "127.0.0.3" },
                credentials: Array.Empty<object>());

            Assert.Equal("success", state);
            var ipdata = Assert.Single(await Uploads("/api/poller/ipdata", uuid));
            // The ipdata upload lists every address, in order.
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2", "127.0.0.3" }, ipdata!["nodesToBeScanned"]!.AsArray().Select(x => x!.ToString()));
            var uploads = await Uploads("/api/poller/compressed/discoveredData", uuid);
            // Exactly two compressed uploads: a non-final one, then the final one carrying all
            // three CIs.
            Assert.Equal(new[] { false, true }, uploads.Select(u => u!["finalCall"]!.GetValue<bool>()));
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2", "127.0.0.3" }, uploads[1]!["ciList"]!.AsArray().Select(c => c!["ipAddress"]!.ToString()));
            var summary = Summary(name);
            // Completed, with 3 assets in total and 3 discovered.
            Assert.Equal(("Completed", 3, 3), (summary.Status, summary.TotalAssets, summary.DiscoveredAssets));
        }

        [Fact]
        public async Task CredentialLessScanRunsNmapPerAddressAndSendsTheFinalCall()
        {
            var (uuid, state, name) = await Run("scan_new_asset",
                new { networkType = "ip_network", ipRangeType = "specific_range", ipRangeStart = "127.0.0.1", ipRangeEnd = "127.0.0.2", authPreference = "credential_less" },
                credentials: Array.Empty<object>());

            Assert.Equal("success", state);
            Assert.NotEmpty(await Uploads("/api/poller/ipdata", uuid));
            var results = await Uploads("/api/poller/discovery/data", uuid);
            // Only nmap results count here, one per address, in address order.
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, results.Where(r => r!["type"]?.ToString() == "nmap").Select(r => r!["ipAddress"]!.ToString()));
            // For this scan the final flag sits inside networkScanData of the last result.
            Assert.True(results.Last()!["networkScanData"]!["finalCall"]!.GetValue<bool>());
            Assert.Equal("Completed", Summary(name).Status);
        }

        [Fact]
        public async Task SnmpProbesThenDiscoversWithV2cAndV3CredentialsAndMapsTheDeviceType()
        {
            // The stub serves this file at files/asset/snmpdata/compressed. It maps one OID to
            // device type Server and vendor net-snmp.
            string map = Path.Combine(Central.DataDir, "files", "asset", "snmpdata", "compressed");
            Directory.CreateDirectory(Path.GetDirectoryName(map));
            File.WriteAllText(map, "{\"deviceTypeMap\":{\"1.3.6.1.4.1.8072.3.2.10\":\"Server\"},\"vendorMap\":{\"1.3.6.1.4.1.8072.3.2.10\":\"net-snmp\"}}");
            // Eight responders fill one batch exactly; the scan below runs once this one has ended.
            var (eight, _, _) = await Start("scan_new_asset", new { networkType = "ip_network", ipRangeType = "specific_range", ipRangeStart = "127.0.0.1", ipRangeEnd = "127.0.0.8" },
                new object[] { new { id = 31, discoveryType = "snmp", communityString = "public" } });
            // The second scan uses a v2c community credential and a v3 authPriv credential over .1
            // and .2.
            var (uuid, state, name) = await Run("scan_new_asset", Range12, new object[]
            {
                new { id = 31, discoveryType = "snmp", communityString = "public" },
                new { id = 32, discoveryType = "snmp_v3", userName = "snmpuser", securityLevel = "authPriv", authenticationProtocol = "sha",
                      authPassphrase = "encrypt:authpass", privacyPassphrase = "encrypt:privpass" },
            });

            Assert.Equal("success", state);
            var final = (await Uploads("/api/poller/compressed/discoveredData", uuid)).Last();
            Assert.True(final!["finalCall"]!.GetValue<bool>());
            var cis = final["ciList"]!.AsArray();
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, cis.Select(c => c!["ipAddress"]!.ToString()));
            // Both CIs get the mapped device type, lowercased to server, and the mapped vendor.
            Assert.All(cis, c => Assert.Equal(("server", "net-snmp"), (c!["snmpDeviceType"]!.ToString(), c["vendorName"]!.ToString())));
            Assert.Equal(("Completed", 2), (Summary(name).Status, Summary(name).DiscoveredAssets));
            // No empty batch follows the full one with a second final upload.
            Assert.Single((await Uploads("/api/poller/compressed/discoveredData", eight)).Where(u => u!["finalCall"]!.GetValue<bool>()));
        }

        [Theory]
        [InlineData("scan_new_asset", "/api/poller/discovery/data")]
        [InlineData("service_discovery", "/api/poller/service-discovery/data")]
        public async Task WmiAndSshBatchGoesThroughTheEngineAndEachResultIsUploaded(string purpose, string path)
        {
            // Both credentials are sent, wmi first, plus existingIpSet and assetId on the target.
            // Each purpose posts its results to its own path.
            var (uuid, state, name) = await Run(purpose, Range12, new object[]
            {
                new { id = 41, discoveryType = "wmi", userName = "administrator", password = "encrypt:Secret1" },
                new { id = 42, discoveryType = "ssh", userName = "root", password = "encrypt:Secret2", port = "22" },
            }, extra: new() { ["existingIpSet"] = new[] { "127.0.0.1", "127.0.0.2" }, ["assetId"] = 7 });

            Assert.Equal("success", state);
            Assert.NotEmpty(await Uploads("/api/poller/ipdata", uuid));
            // Results without ipAddress are left out, which leaves one per address.
            var results = (await Uploads(path, uuid)).Where(r => r!["ipAddress"] != null).ToList();
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, results.Select(r => r!["ipAddress"]!.ToString()));
            // Each result comes from the wmi credential, whatever the purpose.
            Assert.All(results, r => Assert.Equal(("WindowsCI", "administrator"), (r!["type"]!.ToString(), r["username"]!.ToString())));
            Assert.Equal("Completed", Summary(name).Status);
        }

        [Fact]
        public async Task DomainHostsComeFromTheDirectoryAndAreScannedWithTheDomainAccount()
        {
            // Sets up the slapd directory; Exec fails the test on a nonzero exit.
            Exec("bash", Path.Combine(ServiceFixture.Stubs, "ldap", "setup-slapd.sh"));
            // slapd is found through its pid file and killed in the finally below.
            using var slapd = System.Diagnostics.Process.GetProcessById(int.Parse(File.ReadAllText("/var/run/slapd/slapd.pid")));
            // One more computer, whose DNS name resolves here (the script's names do not).
            Exec("ldapadd", "-x -H ldap://127.0.0.1 -D cn=admin,dc=example,dc=local -w adminpass",
                "dn: cn=LOCAL01,ou=Computers,dc=example,dc=local\nobjectClass: device\nobjectClass: domainRelatedObject\ncn: LOCAL01\nassociatedDomain: localhost\n");

            (string uuid, string state, string name) scan;
            // The check inside reads /proc/net/tcp. There, field 2 is the remote address:port in
            // hex (0185 is 389) and field 3 is the state, where 01 means established.
            try
            {
                scan = await Run("scan_new_asset", new { networkType = "domain_network", domainControllerName = "127.0.0.1",
                    domainName = "example.local", username = "scanner", password = "encrypt:scannerpass", ou = "Computers" });
                // The directory connection is closed once the hosts are read: none to slapd's port 389 stays established.
                Assert.DoesNotContain(File.ReadAllLines("/proc/net/tcp").Skip(1).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)), f => f[2].EndsWith(":0185") && f[3] == "01");
            }
            finally { slapd.Kill(); }
            // Taken apart only after slapd has been killed, so a failed assertion cannot leave it
            // running.
            var (uuid, state, name) = scan;

            Assert.Equal("success", state);
            var ipdata = Assert.Single(await Uploads("/api/poller/ipdata", uuid));
            Assert.Equal(new[] { "127.0.0.1" }, ipdata!["nodesToBeScanned"]!.AsArray().Select(x => x!.ToString()));
            var result = Assert.Single((await Uploads("/api/poller/discovery/data", uuid)).Where(r => r!["type"]?.ToString() == "WindowsCI"));
            Assert.Equal("example.local\\scanner", result!["username"]!.ToString());
            Assert.Equal(("Domain", "Completed"), (Summary(name).ScanType, Summary(name).Status));
        }

        [Fact]
        public async Task SccmListsItsNodesThenSendsTheirCis()
        {
            // A SQL-authenticated SCCM network on localhost, port 1433.
            var (uuid, state, name) = await Run("scan_new_asset", new { networkType = "sccm_network", hostName = "localhost", port = "1433",
                dbName = "CM_P01", username = "sccmreader", password = "encrypt:sccmpass", domainName = "example.local", authenticationType = "sql_authentication" });

            Assert.Equal("success", state);
            var ipdata = Assert.Single(await Uploads("/api/poller/ipdata", uuid));
            // The ipdata upload is flagged sccmCall and lists each node as an object with an
            // ipAddress.
            Assert.True(ipdata!["sccmCall"]!.GetValue<bool>());
            Assert.Equal("127.0.0.1", ipdata["sccmNodesToBeScanned"]![0]!["ipAddress"]!.ToString());
            // A single compressed upload, both final and sccmCall, whose CI carries the domain
            // name.
            var upload = Assert.Single(await Uploads("/api/poller/compressed/discoveredData", uuid));
            Assert.True(upload!["finalCall"]!.GetValue<bool>() && upload["sccmCall"]!.GetValue<bool>());
            Assert.Equal("example.local", upload["ciList"]![0]!["domainName"]!.ToString());
            Assert.Equal(("SCCM Network", "Completed", 1), (Summary(name).ScanType, Summary(name).Status, Summary(name).DiscoveredAssets));

            // A password that is no ciphertext fails the scan; the final notice still names it.
            var (failedUuid, failedState, _) = await Run("scan_new_asset", new { networkType = "sccm_network", hostName = "localhost", password = "sccm-pass" });
            Assert.Equal("failed", failedState);
            // The failure notice goes to /api/poller/discoveredData rather than the compressed
            // path, and it is still final and sccmCall.
            var notice = Assert.Single(await Uploads("/api/poller/discoveredData", failedUuid));
            Assert.True(notice!["finalCall"]!.GetValue<bool>() && notice["sccmCall"]!.GetValue<bool>());
        }

        // Nine existing addresses are more than one batch (BatchConfig.BATCH_SIZE 8).
        private static readonly string[] Nine = Enumerable.Range(1, 9).Select(i => $"127.0.0.{i}").ToArray();

        [Theory]
        [InlineData("aws", "AWS_EC2,AWS_RDS,AWS_S3")]
        [InlineData("azure", "AZURE_VM,AZURE_SQL_DATABASE,AZURE_STORAGE,AZURE_MY_SQL_DATABASE,AZURE_POSTGRES_SQL_DATABASE")]
        [InlineData("aws", "AWS_EC2,AWS_RDS,AWS_S3", "update_existing_asset")]
        [InlineData("azure", "AZURE_VM,AZURE_SQL_DATABASE,AZURE_STORAGE,AZURE_MY_SQL_DATABASE,AZURE_POSTGRES_SQL_DATABASE", "update_existing_asset")]
        public async Task CloudScanSendsOneCiPerServiceAndRegion(string cloud, string services, string purpose = "scan_new_asset")
        {
            // One region and nine existing addresses, which is more than one batch.
            var (uuid, state, name) = await Run(purpose, new { networkType = "cloud_network", cloudType = cloud }, new object[]
            {
                new { id = 71, discoveryType = cloud, regions = new[] { "eu-west-1" }, accessKeyID = "encrypt:AKIAEXAMPLE", secretKeyID = "encrypt:secret",
                      clientId = "encrypt:client", clientSecret = "encrypt:secret", tenantId = "encrypt:tenant", subscriptionId = "encrypt:sub" },
            }, extra: new() { ["existingIpSet"] = Nine });

            Assert.Equal("success", state);
            // A single final upload holds one CI per service type, in order, for the one region.
            var upload = Assert.Single(await Uploads("/api/poller/compressed/discoveredData", uuid));
            Assert.True(upload!["finalCall"]!.GetValue<bool>());
            Assert.Equal(services.Split(','), upload["ciList"]!.AsArray().Select(c => c!["type"]!.ToString()));
            Assert.Equal(("Cloud Network", "Completed"), (Summary(name).ScanType, Summary(name).Status));
        }

        [Theory]
        [InlineData("aws")]
        [InlineData("azure")]
        public async Task CloudCredentialWithoutRegionsFailsTheScan(string cloud)
        {
            // The same credential shape as the cloud test above, but with no regions.
            var (_, state, name) = await Run("scan_new_asset", new { networkType = "cloud_network", cloudType = cloud }, new object[]
            {
                new { id = 72, discoveryType = cloud, accessKeyID = "encrypt:AKIAEXAMPLE", secretKeyID = "encrypt:secret",
                      clientId = "encrypt:client", clientSecret = "encrypt:secret", tenantId = "encrypt:tenant", subscriptionId = "encrypt:sub" },
            });

            // Both the command and the summary record the failure.
            Assert.Equal(("failed", "Failed"), (state, Summary(name).Status));
        }

        [Theory]
        [InlineData("scan_new_asset")]
        [InlineData("update_existing_asset")]
        public async Task ChromeOsScanSendsTheCiListsTheEngineReturnsForEveryCredential(string purpose)
        {
            // Two oauth credentials; the engine's CI lists for both arrive in one upload.
            var (uuid, state, name) = await Run(purpose, new { networkType = "chrome_os_network" }, new object[]
            {
                new { id = 91, discoveryType = "oauth", name = "example.com", accessToken = "ya29.token" },
                new { id = 92, discoveryType = "oauth", name = "example.org", accessToken = "ya29.other" },
            }, extra: new() { ["existingIpSet"] = Nine });

            Assert.Equal("success", state);
            var upload = Assert.Single(await Uploads("/api/poller/compressed/discoveredData", uuid));
            // CI names follow the order of the credentials.
            Assert.Equal(new[] { "example.com", "example.org" }, upload!["ciList"]!.AsArray().Select(c => c!["name"]!.ToString()));
            Assert.Equal("Completed", Summary(name).Status);
        }

        [Theory]
        [InlineData("vmware", "VMwareCI")]
        [InlineData("nutanix", "NutanixCI")]
        public async Task HypervisorScanSendsTheBatchCis(string type, string ciType)
        {
            // One hypervisor credential over .1 and .2.
            var (uuid, state, name) = await Run("scan_new_asset", Range12,
                new object[] { new { id = 101, discoveryType = type, userName = "admin", password = "encrypt:hvpass" } });

            Assert.Equal("success", state);
            var final = (await Uploads("/api/poller/compressed/discoveredData", uuid)).Last();
            Assert.True(final!["finalCall"]!.GetValue<bool>());
            // The final upload holds two CIs of the hypervisor's type.
            Assert.Equal(new[] { ciType, ciType }, final["ciList"]!.AsArray().Select(c => c!["type"]!.ToString()));
            // Only the vmware scan sends an ipdata upload.
            Assert.Equal(type == "vmware", (await Uploads("/api/poller/ipdata", uuid)).Any());
            Assert.Equal(("Completed", 2), (Summary(name).Status, Summary(name).DiscoveredAssets));
        }

        [Theory]
        [InlineData("specific_range", "127.0.0.1", "127.0.0.4", null, "127.0.0.2", "127.0.0.1,127.0.0.3,127.0.0.4")]
        [InlineData("comma_separated_ips", null, null, "127.0.0.5,127.0.0.6,127.0.0.7", "127.0.0.6", "127.0.0.5,127.0.0.7")]
        [InlineData("entire_network", "127.0.0.250", null, null, "127.0.0.255", "127.0.0.250,127.0.0.251,127.0.0.252,127.0.0.253,127.0.0.254")]
        [InlineData("specific_range", "::1", "::3", null, null, "::1,::2,::3")]
        public async Task AddressListFollowsTheRangeTypeLessTheExclusions(string rangeType, string start, string end, string list, string exclude, string expected)
        {
            // For the rows above: .1 to .4 less .2 gives .1, .3 and .4; the listed .5 to .7 less
            // .6 gives .5 and .7. entire_network from .250 less .255 gives .250 to .254, and ::1
            // to ::3 shows an IPv6 range expanding the same way.
            var (uuid, state, _) = await Run("ping_available_asset", new { networkType = "ip_network", ipRangeType = rangeType, ipRangeStart = start,
                ipRangeEnd = end, ipList = list?.Split(','), excludeIpListInScan = exclude?.Split(',') }, Array.Empty<object>());

            Assert.Equal("success", state);
            var ipdata = Assert.Single(await Uploads("/api/poller/ipdata", uuid));
            Assert.Equal(expected.Split(','), ipdata!["nodesToBeScanned"]!.AsArray().Select(x => x!.ToString()));
        }

        [Fact]
        public async Task CredentialThatDoesNotDecryptLeavesTheOthersInUse()
        {
            // 16 random bytes in base64 take the place of the encrypt: value that the ssh
            // credential uses.
            string otherKey = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
            var (uuid, state, _) = await Run("scan_new_asset", new { networkType = "ip_network", ipRangeType = "specific_range", ipRangeStart = "127.0.0.1", ipRangeEnd = "127.0.0.1" },
                new object[]
                {
                    new { id = 51, discoveryType = "wmi", userName = "administrator", password = otherKey },
                    new { id = 52, discoveryType = "ssh", userName = "root", password = "encrypt:Secret2" },
                });

            Assert.Equal("success", state);
            // ipdata uploads carry nodesToBeScanned and are left out; the single remaining result
            // comes from the ssh credential.
            var result = Assert.Single((await Uploads("/api/poller/discovery/data", uuid)).Where(r => r!["ipAddress"] != null && r["nodesToBeScanned"] == null));
            Assert.Equal(("LinuxCI", "root"), (result!["type"]!.ToString(), result["username"]!.ToString()));
        }

        [Fact]
        public async Task ScanWithNoCredentialsStillSendsTheEngineAnswerForEachAddress()
        {
            // Empty credential list.
            var (uuid, state, _) = await Run("scan_new_asset", Range12, Array.Empty<object>());

            Assert.Equal("success", state);
            var results = (await Uploads("/api/poller/discovery/data", uuid)).Where(r => r!["ipAddress"] != null);
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, results.Select(r => r!["ipAddress"]!.ToString()));
        }

        [Theory]
        [InlineData("vmware")]
        [InlineData("wmi")]
        public async Task ScanSetToStoppingAsPollerUiDoesStopsAfterTheCurrentBatch(string discoveryType)
        {
            var (uuid, name, id) = await Start("scan_new_asset", new { networkType = "ip_network", ipRangeType = "specific_range", ipRangeStart = "127.0.1.0", ipRangeEnd = "127.0.1.255" },
                new object[] { new { id = 61, discoveryType, userName = "admin", password = "encrypt:hvpass" } });
            DiscoverySummary running = null;
            // Polls up to 600 × 50 ms for the In Progress row, then writes Stopping to it by
            // ScanId directly in the database.
            for (int i = 0; i < 600 && running?.Status != "In Progress"; i++, await Task.Delay(50)) running = Summary(name);
            using (var connection = new SqliteConnection(Shared.ConnectionString))
            {
                connection.Open();
                using var update = new SqliteCommand("UPDATE discoverysummary SET Status=@Status WHERE ScanId=@ScanId", connection);
                update.Parameters.AddWithValue("@Status", "Stopping");
                update.Parameters.AddWithValue("@ScanId", running!.ScanId);
                update.ExecuteNonQuery();
            }

            // A stopped scan still ends its command with success.
            Assert.Equal("success", await Finish(id));
            // Uploads flagged icmpUpdate are left out; the last remaining one must be final with
            // an empty CI list.
            var uploads = (await Uploads("/api/poller/compressed/discoveredData", uuid)).Where(u => u!["icmpUpdate"]!.GetValue<bool>() == false).ToList();
            Assert.True(uploads[^1]!["finalCall"]!.GetValue<bool>());
            Assert.Empty(uploads[^1]!["ciList"]!.AsArray());
            // Counts CIs across the compressed uploads plus the direct results. A total from 1 to
            // 255 means some addresses were done, but not all 256.
            int results = uploads.Sum(u => u!["ciList"]!.AsArray().Count) + (await Uploads("/api/poller/discovery/data", uuid)).Count;
            Assert.InRange(results, 1, 255);
            Assert.Equal("Stop", Summary(name).Status);
        }

        [Theory]
        [InlineData("nutanix")]
        [InlineData("vmware")]
        [InlineData("wmi")]
        public async Task StopNoticeThatTheServerRejectsIsKeptForLater(string discoveryType)
        {
            // The same 256-address range, so the stop lands in the middle of the scan.
            var (uuid, name, _) = await Start("scan_new_asset", new { networkType = "ip_network", ipRangeType = "specific_range", ipRangeStart = "127.0.1.0", ipRangeEnd = "127.0.1.255" },
                new object[] { new { id = 63, discoveryType, userName = "admin", password = "encrypt:hvpass" } });
            for (int i = 0; i < 600 && Summary(name)?.Status != "In Progress"; i++) await Task.Delay(50);
            // The next 20 compressed uploads get 500.
            await Central.Fail("/poller/compressed/discoveredData", 500, count: 20);
            string kept = null;
            try
            {
                using var connection = new SqliteConnection(Shared.ConnectionString);
                connection.Open();
                using var update = new SqliteCommand("UPDATE discoverysummary SET Status='Stopping' WHERE ScanName=@name", connection);
                update.Parameters.AddWithValue("@name", name);
                update.ExecuteNonQuery();
                // Looks for a discoveryinfo row for this uuid whose JSON holds finalCall true,
                // polling up to 600 × 100 ms.
                using var select = new SqliteCommand("SELECT jsondata FROM discoveryinfo WHERE uuid=@uuid AND jsondata LIKE '%\"finalCall\":true%'", connection);
                select.Parameters.AddWithValue("@uuid", uuid);
                for (int i = 0; i < 600 && kept == null; i++, await Task.Delay(100)) kept = select.ExecuteScalar() as string;
            }
            finally
            {
                // The failures the scan did not use must not reach the next test.
                using var http = new HttpClient();
                // Posts until one answer is not 500, using up whatever failures are left.
                while ((await http.PostAsync($"{CentralServer.Url}/api/poller/compressed/discoveredData", new StringContent("{}"))).StatusCode == System.Net.HttpStatusCode.InternalServerError) { }
            }
            // The kept final notice must have an empty CI list, and the summary must say Stop.
            Assert.NotNull(kept);
            Assert.Empty(JsonNode.Parse(kept)!["ciList"]!.AsArray());
            Assert.Equal("Stop", Summary(name).Status);
        }

        [Fact]
        public async Task UploadThatFailsIsKeptInDiscoveryInfoForLater()
        {
            // Only the next compressed upload is refused.
            await Central.Fail("/poller/compressed/discoveredData", 500);
            var (uuid, name, _) = await Start("scan_new_asset", new { networkType = "cloud_network", cloudType = "aws" },
                new object[] { new { id = 81, discoveryType = "aws", regions = new[] { "us-east-1" }, accessKeyID = "encrypt:AKIAEXAMPLE", secretKeyID = "encrypt:secret" } });

            string kept = null;
            // Polls up to 600 × 100 ms for the row the service keeps for this uuid.
            for (int i = 0; i < 600 && kept == null; i++, await Task.Delay(100))
            {
                using var connection = new SqliteConnection(Shared.ConnectionString);
                connection.Open();
                using var select = new SqliteCommand("SELECT jsondata FROM discoveryinfo WHERE uuid=@uuid", connection);
                select.Parameters.AddWithValue("@uuid", uuid);
                kept = select.ExecuteScalar() as string;
            }
            var data = JsonNode.Parse(kept!)!;
            Assert.True(data["finalCall"]!.GetValue<bool>());
            // The kept final upload still holds all three AWS service CIs.
            Assert.Equal(3, data["ciList"]!.AsArray().Count);
            // The single recorded upload for this uuid got the injected 500.
            Assert.Equal(500, (await Central.Requests("/api/poller/compressed/discoveredData")).Single(r => r["body"]!.ToString().Contains(uuid))["status"]!.GetValue<int>());
        }

        private static void Exec(string file, string arguments, string input = null)
        {
            // Standard input is redirected so input can be written, then closed so the program
            // sees its end. A nonzero exit fails the test.
            var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file, arguments) { RedirectStandardInput = true });
            if (input != null) process.StandardInput.Write(input);
            process.StandardInput.Close();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }
    }
}
