/*
 * Exercises the service's background worker end to end. Each test waits in the stub central
 * server's request record for what the worker sent, or triggers it by queueing a command, pushing
 * a websocket message or injecting a failed response, then checks the record, config.ini or the
 * local database. All tests share one running service and one record through ServiceFixture. So
 * they look for a matching request with WaitFor instead of assuming an order, and they count new
 * requests against a baseline taken first. The last three tests call RestService directly after
 * Central.Fail, so the refused response falls on their own call.
 */
using DiscoveryService.Operations;
using DiscoveryService.Services;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DiscoveryService.Tests
{
    /// <summary>
    /// The worker that the running service started, against the stand-in.
    /// </summary>
    [Collection("service")]
    public class BackgroundTests
    {
        /// <summary>
        /// Shared by every class in the "service" collection, so requests that other tests caused
        /// stay in Central's record.
        /// </summary>
        private readonly ServiceFixture _service;
        private CentralServer Central => _service.Central;

        public BackgroundTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// Read afresh on each use, so an assertion sees whatever the service has written by then.
        /// </summary>
        private static string ConfigIni => File.ReadAllText(Shared.ConfigFilePath);

        [Fact]
        public async Task LogsInWithSecureAuthFetchesConfigAndUpdateConfigWritesRefreshCycle()
        {
            // The status check skips refused token requests, such as the 401s another test forces
            // with Central.Fail.
            var token = await Central.WaitFor("/api/oauth/token", r => r["status"]!.GetValue<int>() == 200);
            Assert.Equal($"Basic {CentralServer.SecureAuth}", token["headers"]!["Authorization"]!.ToString());
            await Central.WaitFor("/api/asset/poller/config");

            // The id the stub assigns is the only link to the service's later PATCH of
            // /api/pollercommand/{id}.
            var command = await Central.Queue(new { workType = "update_config", refreshCycle = 3 });
            int id = command["id"]!.GetValue<int>();
            // The exact path check keeps a longer path with the same prefix from being accepted,
            // for example /api/pollercommand/77 when id is 7. The body must report success before
            // config.ini is read.
            await Central.WaitFor($"/api/pollercommand/{id}", r => r["path"]!.ToString() == $"/api/pollercommand/{id}" && r["body"]!.ToString().Contains("success"));
            Assert.Contains("refresh_cycle=3", ConfigIni);
        }

        [Fact]
        public async Task FirstRefreshRegistersAndQueuedCommandIsAcknowledgedAndItsTargetFetched()
        {
            // WaitFor returns the first matching record, so this is the earliest refresh, sent
            // while the poller id is still 0.
            var refresh = await Central.WaitFor("/api/poller/refresh");
            Assert.Equal(0, CentralServer.Body(refresh)!["pollerId"]!.GetValue<int>());

            var command = await Central.Queue(new { workType = "scan_now_asset", target = new { state = "cancelled", type = "DiscoveryCommandTarget" } });
            int id = command["id"]!.GetValue<int>();
            await Central.WaitFor($"/api/pollercommand/{id}", r => r["path"]!.ToString() == $"/api/pollercommand/{id}" && r["body"]!.ToString().Contains("received"));
            // The service sends its poller id as a header on this fetch. A positive id that also
            // appears as pollerid in config.ini shows the registration took effect.
            var target = await Central.WaitFor($"/api/poller/command/tagret/{id}", r => r["path"]!.ToString() == $"/api/poller/command/tagret/{id}");
            int pollerId = int.Parse(target["headers"]!["pollerId"]!.ToString());
            Assert.True(pollerId > 0);
            Assert.Contains($"pollerid={pollerId}", ConfigIni);
        }

        [Fact]
        public async Task PushedExecutePollerTaskLeadsToARefresh()
        {
            await Central.WaitFor("/api/poller/refresh");
            // The push below needs the service's websocket subscription to be in place first.
            await Central.WaitFor("/websocket", r => r["method"]!.ToString() == "WS SUBSCRIBE");
            // Baseline count. The loop then polls every 200 ms, for at most 15 s, until a further
            // refresh is recorded.
            int before = (await Central.Requests("/api/poller/refresh")).Count;

            await Central.Push("EXECUTE_POLLER_TASK");

            var refreshes = Stopwatch.StartNew();
            while ((await Central.Requests("/api/poller/refresh")).Count <= before && refreshes.Elapsed.TotalSeconds < 15)
                await Task.Delay(200);
            Assert.True((await Central.Requests("/api/poller/refresh")).Count > before);
        }

        [Fact]
        public async Task CredentialTestRepliesPingTrueForAWorkingCredentialAndFalseWithTheFailureOtherwise()
        {
            await Central.WaitFor("/websocket", r => r["method"]!.ToString() == "WS SUBSCRIBE");

            // Builds a base64 JSON discovery context with one ssh context for ip and as many
            // copies of one credential profile as profiles asks for. It pushes a
            // test_credential_connection task and returns the body of the reply the service sends
            // back over the websocket within 30 s.
            async Task<JsonNode> Test(string ip, int profiles = 1)
            {
                // A fresh uuid picks this request's reply out of every WS SEND in the record.
                string uuid = Guid.NewGuid().ToString();
                string context = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
                {
                    ["discovery.contexts"] = new[] { new Dictionary<string, string> { ["object.ip"] = ip, ["discovery.type"] = "ssh" } },
                    ["discovery.credential.profiles"] = Enumerable.Repeat(new Dictionary<string, string> { ["discovery.type"] = "ssh", ["username"] = "root", ["password"] = "pw" }, profiles),
                }));
                await Central.Push(JsonSerializer.Serialize(new { type = "EXECUTE_POLLER_TASK", workType = "test_credential_connection", pollerId = Shared.PollerId, requestUuid = uuid, encodedDiscoveryContext = context }));
                var reply = await Central.WaitFor("/websocket", r => r["method"]!.ToString() == "WS SEND" && r["body"]!.ToString().Contains(uuid), 30);
                Assert.Equal("/app/execute-task/poller/event", reply["headers"]!["destination"]!.ToString());
                return CentralServer.Body(reply);
            }

            // The working case must carry ping true with an empty msg.
            var working = await Test("127.0.0.1");
            Assert.Equal((true, ""), (working["ping"]!.GetValue<bool>(), working["msg"]!.ToString()));
            // 150 profiles: a task message over the websocket's 8 KB receive buffer.
            Assert.True((await Test("127.0.0.1", 150))["ping"]!.GetValue<bool>());
            // An address that does not answer gives ping false and a failure text that must match
            // exactly, including the retry counter.
            var unreachable = await Test("10.9.9.9");
            Assert.Equal((false, "ssh credential : Retry-0 : Failed to establish connection with 10.9.9.9"),
                (unreachable["ping"]!.GetValue<bool>(), unreachable["msg"]!.ToString()));
        }

        [Fact]
        public async Task CommandLeftInProgressIsTerminatedAndFailed()
        {
            // The body must name b4-uuid with finalCall true; command 77 must then be patched as
            // failed.
            var terminate = await Central.WaitFor("/api/poller/discovery/terminate");
            var body = CentralServer.Body(terminate)!;
            Assert.Equal("b4-uuid", body["uuid"]!.ToString());
            Assert.True(body["finalCall"]!.GetValue<bool>());
            await Central.WaitFor("/api/pollercommand/77", r => r["path"]!.ToString() == "/api/pollercommand/77" && r["body"]!.ToString().Contains("failed"));
        }

        [Fact]
        public async Task UnsentDiscoveryInfoIsSentCompressedAndMarkedSent()
        {
            // Waits up to 90 s. gzip is a flag the stub records for each request.
            var upload = await Central.WaitFor("/api/poller/compressed/discoveredData", r => r["body"]!.ToString().Contains("b5-uuid"), 90);
            Assert.True(upload["gzip"]!.GetValue<bool>());
            // The upload can be recorded before the row is marked sent, so this polls up to 50 ×
            // 100 ms before the check below.
            for (int i = 0; i < 50 && Shared.dbManager.GetPendingDiscoveryInfosToSend().Any(d => d.uuid == "b5-uuid"); i++)
                await Task.Delay(100);
            Assert.DoesNotContain(Shared.dbManager.GetPendingDiscoveryInfosToSend(), d => d.uuid == "b5-uuid");

            // Each read closes the connection it opened (a DbManager of its own, apart from the worker's).
            var db = new DbManager(Shared.ConnectionString);
            // Each action runs one read on the same DbManager and then requires its connection to
            // be Closed.
            Assert.All(new Action[] { () => db.GetPendingDiscoveryInfosToSend(), () => db.GetDiscoverySummary("b5"), () => db.GetWolDetail() },
                read => { read(); Assert.Equal(System.Data.ConnectionState.Closed, db.Connection.State); });
        }

        [Fact]
        public async Task VersionDetailsAreResetEveryResetFactorRefreshes()
        {
            // The store registered in the app's container, the same instance the worker resets.
            var store = _service.App.Services.GetRequiredService<LocalFileStoreService>();
            store.AddVersionDetails("windows-bit_64", JsonSerializer.SerializeToElement(new { checksum = "abc" }));

            // Pushes up to 20 EXECUTE_POLLER_TASK messages one second apart, each leading to a
            // refresh. It stops as soon as the entry reads as a default JsonElement, whose
            // ValueKind is Undefined.
            for (int i = 0; i < 20 && store.GetVersionDetails("windows-bit_64").ValueKind != JsonValueKind.Undefined; i++)
            {
                await Central.Push("EXECUTE_POLLER_TASK");
                await Task.Delay(1000);
            }
            Assert.Equal(JsonValueKind.Undefined, store.GetVersionDetails("windows-bit_64").ValueKind);
        }

        [Fact]
        public async Task TokenRefusedTwiceCountsConnectedInConfigIni()
        {
            await Central.WaitFor("/api/oauth/token");
            // Saved so that both the in-memory value and config.ini can be restored for later
            // tests sharing this configuration.
            int connected = Shared.Configuration.Connected;
            // The next two token requests get 401.
            await Central.Fail("/oauth/token", 401, 2);
            Shared.Configuration.Connected = 1;

            // Called directly, outside the worker's cycle.
            new RestService().GetToken(Shared.Configuration.ServerURL);

            // Starting from 1, two refusals leave the in-memory count at 3 while config.ini holds
            // Connected=2.
            Assert.Equal(3, Shared.Configuration.Connected);
            Assert.Contains("Connected=2", ConfigIni);
            Shared.Configuration.Connected = connected;
            Shared.pConfig.WritetoINI("Configuration", "Connected", connected.ToString());
        }

        [Fact]
        public async Task RequestRefusedForAnExpiredTokenIsSentAgainWithANewToken()
        {
            await Central.WaitFor("/api/asset/poller/config");
            int before = (await Central.Requests("/api/asset/poller/config")).Count;
            // Only the next config request is refused.
            await Central.Fail("/asset/poller/config", 401, 1);

            var config = new RestService().GetUpdatedConfig(Shared.Configuration);

            var requests = (await Central.Requests("/api/asset/poller/config")).Skip(before).ToList();
            // The two requests after the baseline must be the refusal and then the retry. Their
            // differing Authorization headers show that a new token was used.
            Assert.Equal(new[] { 401, 200 }, requests.Select(r => r["status"]!.GetValue<int>()));
            Assert.NotEqual(requests[0]["headers"]!["Authorization"]!.ToString(), requests[1]["headers"]!["Authorization"]!.ToString());
            Assert.True(config.refreshCycle > 0);
        }

        [Fact]
        public async Task TooManyRequestsWaitsForTheRateLimitResetAndRetries()
        {
            await Central.WaitFor("/api/asset/poller/config");
            int before = (await Central.Requests("/api/asset/poller/config")).Count;
            // The reset header's value is not asserted directly; the test only needs the retry to
            // come at least 5 s after the call started.
            await Central.Fail("/asset/poller/config", 429, 1, new Dictionary<string, string> { ["X-Rate-Limit-Reset"] = "100" });

            var watch = Stopwatch.StartNew();
            var config = new RestService().GetUpdatedConfig(Shared.Configuration);

            Assert.True(watch.Elapsed.TotalSeconds >= 5);
            var requests = (await Central.Requests("/api/asset/poller/config")).Skip(before).ToList();
            Assert.Equal(new[] { 429, 200 }, requests.Select(r => r["status"]!.GetValue<int>()));
            Assert.True(config.refreshCycle > 0);
        }
    }
}
