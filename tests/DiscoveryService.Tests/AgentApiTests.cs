/*
 * Drives the running service over HTTP through the shared fixture's client as an agent would, then
 * checks either the JSON answer the central server echoes back or the requests it recorded. Files
 * written under the central server's data directory decide what it can serve, and counting
 * recorded requests that carry this test's token tells whether the service fetched from the server
 * or answered from its local store. Every test shares the "service" collection fixture, so GUIDs
 * and random architecture names keep each test's paths, files and counts apart.
 */
using DiscoveryService.Services;
using DiscoveryService.Utils;
using Microsoft.Extensions.DependencyInjection;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DiscoveryService.Tests
{
    /// <summary>
    /// Agents call the running service, which relays to the stand-in with the agent's
    /// own Authorization header or serves from its local store.
    /// </summary>
    [Collection("service")]
    public class AgentApiTests
    {
        private readonly ServiceFixture _service;
        private CentralServer Central => _service.Central;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own token, and Count
        /// sees only that test's requests.
        /// </summary>
        private readonly string _token = $"Bearer agent-{Guid.NewGuid():N}";

        public AgentApiTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// The relative "api/" path resolves against the fixture client's base address.
        /// TryAddWithoutValidation lets the header carry any value, such as a Basic credential,
        /// without header parsing.
        /// </summary>
        private Task<HttpResponseMessage> Send(string method, string url, HttpContent content = null, string token = null)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), "api/" + url) { Content = content };
            request.Headers.TryAddWithoutValidation("Authorization", token ?? _token);
            return _service.Http.SendAsync(request);
        }

        private static StringContent Json(object body) => new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

        /// <summary>
        /// Writes a file where the central server will look for it, creating folders first, and
        /// returns the full path so a test can delete it later.
        /// </summary>
        private string ServerFile(string path, byte[] bytes)
        {
            string file = Path.Combine(Central.DataDir, "files", path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, bytes);
            return file;
        }

        /// <summary>
        /// Counts the central server's recorded requests for the path whose Authorization equals
        /// this test's token. The null-conditional access makes a request with no Authorization
        /// header not match.
        /// </summary>
        private async Task<int> Count(string path) => (await Central.Requests(path)).Count(r => r["headers"]!["Authorization"]?.ToString() == _token);

        /// <summary>
        /// The last argument says how the body is relayed: "pollerId" means the service adds
        /// Shared.PollerId to the JSON body, "body" means the body arrives with no pollerId, and
        /// "none" means a GET without a body.
        /// </summary>
        [Theory]
        [InlineData("POST", "Agent/sysinfo", "/api/agent/sysinfo", "pollerId")]
        [InlineData("PATCH", "Agent/5", "/api/agent/5", "pollerId")]
        [InlineData("POST", "Agent/command/target/3?msuSupported=true", "/api/agent/command/target/3", "pollerId")]
        [InlineData("GET", "Agent/defender/kblist/5", "/api/defender/kblist/5", "none")]
        [InlineData("POST", "Asset/geohistory/agent/4", "/api/asset/geohistory/agent/4", "pollerId")]
        [InlineData("POST", "Discovery/eligible/workflow", "/api/discovery/eligible/workflow", "pollerId")]
        [InlineData("GET", "Agent/installation/msi/status/7", "/api/agent/installation/msi/status/7", "none")]
        [InlineData("POST", "Rdp/refresh", "/api/rdp/refresh", "pollerId")]
        [InlineData("POST", "Redhat/sync/completed", "/api/redhat/sync/completed", "body")]
        public async Task RelayCarriesTheAgentsRequestAndReturnsTheServersAnswer(string method, string url, string serverPath, string relayed)
        {
            string probe = Guid.NewGuid().ToString();
            // The unique hostName lets the echoed body be tied to this request.
            var response = await Send(method, url, method == "GET" ? null : Json(new { agentId = 41, hostName = probe }));

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var answer = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
            Assert.Equal(method, answer["method"]!.ToString());
            Assert.Equal(serverPath, answer["path"]!.ToString());
            Assert.Equal(_token, answer["authorization"]!.ToString());
            Assert.Equal(Shared.PollerId.ToString(), answer["pollerId"]!.ToString());
            if (relayed == "none")
            {
                Assert.Null(answer["body"]);
            }
            else
            {
                Assert.Equal(probe, answer["body"]!["hostName"]!.ToString());
                // The int? cast gives null when the body has no pollerId, which the "body" rows
                // expect.
                Assert.Equal(relayed == "pollerId" ? Shared.PollerId : null, (int?)answer["body"]!["pollerId"]);
            }
            // Only the Rdp routes are expected to arrive with a proxy entry.
            Assert.Equal(url.StartsWith("Rdp/"), answer["proxy"] != null);
        }

        [Fact]
        public async Task ServerPingGoesAsPublicAndTheTokenRequestIsRelayedWhole()
        {
            // The ping route is rewritten from "Public/ping/server" to "/api/public/ping" and sent
            // with "public" authorization instead of the agent's token.
            var ping = JsonNode.Parse(await (await Send("GET", "Public/ping/server")).Content.ReadAsStringAsync())!;
            Assert.Equal("/api/public/ping", ping["path"]!.ToString());
            Assert.Equal("public", ping["authorization"]!.ToString());

            // The random user name lets WaitFor pick this token request out from those of other
            // tests.
            string basic = $"Basic {CentralServer.SecureAuth}", user = $"agent-{Guid.NewGuid():N}";
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "password", ["username"] = user, ["password"] = "pw" });
            var response = await Send("POST", "OAuth/token", form, basic);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.False(string.IsNullOrEmpty(JsonNode.Parse(await response.Content.ReadAsStringAsync())!["access_token"]!.ToString()));
            var sent = await Central.WaitFor("/api/oauth/token", r => r["body"]?.ToString().Contains(user) == true);
            Assert.Equal(basic, sent["headers"]!["Authorization"]!.ToString());
            // The form body is compared as an exact string, so the relay must keep the field order
            // and encoding.
            Assert.Equal($"grant_type=password&username={user}&password=pw", sent["body"]!.ToString());
        }

        [Fact]
        public async Task PatchFilesComeFromTheStoreAndACabIsFetchedOnceThenStored()
        {
            string uuid = Guid.NewGuid().ToString("N");
            ServerFile($"agent/download/cab/{uuid}.cab", Encoding.UTF8.GetBytes("cab " + uuid));
            // Both rounds must return the content and file name. The count of 1 after the loop
            // shows that the second round came from the store.
            for (int i = 0; i < 2; i++)
            {
                var cab = await Send("GET", $"Agent/download/cab?uuid={uuid}");
                Assert.Equal("cab " + uuid, await cab.Content.ReadAsStringAsync());
                Assert.Equal($"{uuid}.cab", cab.Content.Headers.ContentDisposition!.FileName!.Trim('"'));
            }
            Assert.Equal(1, await Count($"cab?uuid={uuid}"));

            // Patch databases are read from the local PATCH_REPO_PATH, and the count of 0 shows
            // nothing was relayed.
            string patchdb = Path.Combine(Constants.PATCH_REPO_PATH, "windows", $"{uuid}.7z");
            Directory.CreateDirectory(Path.GetDirectoryName(patchdb));
            File.WriteAllText(patchdb, "patchdb " + uuid);
            Assert.Equal("patchdb " + uuid, await (await Send("GET", $"Agent/download/patchdb?fileName={uuid}.7z")).Content.ReadAsStringAsync());
            Assert.Equal(0, await Count($"patchdb?fileName={uuid}"));
            // Expects BadRequest for a cab request with no uuid and for names using "../" to step
            // into the windows or cabstore folders.
            foreach (string outside in new[] { "cab", $"cab?uuid=../windows/{uuid}", $"patchdb?fileName=../cabstore/{uuid}.cab" })
                Assert.Equal(HttpStatusCode.BadRequest, (await Send("GET", "Agent/download/" + outside)).StatusCode);
            File.Delete(patchdb);

            // All 256 byte values check that the binary body passes unchanged.
            byte[] dist = Enumerable.Range(0, 256).Select(b => (byte)b).ToArray();
            // The route id 9 and osVersion "987.1" are expected to resolve to the server file
            // "9/987-dist.7z".
            ServerFile("agent/download/macosdist/9/987-dist.7z", dist);
            var mac = await Send("POST", "Agent/download/macosdist/9?osVersion=987.1");
            Assert.Equal(HttpStatusCode.OK, mac.StatusCode);
            Assert.Equal(dist, await mac.Content.ReadAsByteArrayAsync());
        }

        [Fact]
        public async Task AgentDownloadsAreRelayed()
        {
            ServerFile("agent/download/repofile/6", Encoding.UTF8.GetBytes("repo"));
            ServerFile("agent/download/thirdpartyapplicationinfo/6", Encoding.UTF8.GetBytes("<apps/>"));
            ServerFile("public/agentbuildautomation/downloadxml", Encoding.UTF8.GetBytes("<build/>"));

            Assert.Equal("repo", await (await Send("GET", "Agent/download/repofile/6")).Content.ReadAsStringAsync());
            Assert.Equal("<apps/>", await (await Send("GET", "Agent/download/thirdpartyapplicationinfo/6")).Content.ReadAsStringAsync());
            Assert.Equal("<build/>", await (await Send("GET", "Public/agentbuildautomation/downloadxml")).Content.ReadAsStringAsync());

            // The repofile relay is expected to add a pollerUrl query holding the Base64 of the
            // UTF-8 bytes of GlobalSet.PollerURL. The exact query must appear once.
            string pollerUrl = Convert.ToBase64String(Encoding.UTF8.GetBytes(GlobalSet.PollerURL));
            Assert.Equal(1, await Count($"/api/agent/download/repofile/6?pollerUrl={pollerUrl}"));
            Assert.Equal(1, await Count("/api/public/agentbuildautomation/downloadxml"));
        }

        [Fact]
        public async Task EngineDownloadsAreFetchedOnceThenServedFromTheStoreUntilTheChecksumChanges()
        {
            // "t" plus the first 8 hex digits of a GUID makes an architecture name that no other
            // test uses.
            string arch = $"t{Guid.NewGuid():N}"[..9];
            var store = _service.App.Services.GetRequiredService<LocalFileStoreService>();
            // The refresh answer carries goExecutorDetails, which the service is expected to store
            // as version details under "linux-{arch}". The file is deleted so later refreshes do
            // not return it.
            string refresh = ServerFile("agent/refresh", Encoding.UTF8.GetBytes(
                JsonSerializer.Serialize(new { goExecutorDetails = new Dictionary<string, string> { ["platform"] = "linux", ["architecture"] = arch, ["go-executor-checksum"] = "c1" } })));
            Assert.Equal(HttpStatusCode.OK, (await Send("POST", "Agent/refresh", Json(new { agentId = 4 }))).StatusCode);
            File.Delete(refresh);
            Assert.Equal("c1", store.GetVersionDetails($"linux-{arch}").GetProperty("go-executor-checksum").GetString());
            Assert.Equal(HttpStatusCode.OK, (await Send("GET", $"Discovery/reset/version-details/linux/{arch}")).StatusCode);
            // After the reset, the lookup returns a default JsonElement, whose ValueKind is
            // Undefined.
            Assert.Equal(JsonValueKind.Undefined, store.GetVersionDetails($"linux-{arch}").ValueKind);

            ServerFile($"discovery/download/go-runtime/linux/{arch}/goruntime-1.22.zip", Encoding.UTF8.GetBytes("runtime"));
            for (int i = 0; i < 2; i++)
                Assert.Equal("runtime", await (await Send("GET", $"Discovery/download/go-runtime/linux/{arch}")).Content.ReadAsStringAsync());
            Assert.Equal(1, await Count($"/download/go-runtime/linux/{arch}"));
            // After a restart, a runtime stored before any lookup keeps those already in the manifest.
            new LocalFileStoreService().UpdateRuntime("linux", arch + "b", "goruntime", Encoding.UTF8.GetBytes("runtime b"));
            // A fresh LocalFileStoreService reads the manifest again. Storing the arch+"b" runtime
            // must leave exactly one runtime for arch.
            Assert.Single(new LocalFileStoreService().GoRuntimes("linux", arch));

            string executor = $"discovery/download/pattern-executor/linux/{arch}/pattern-executor";
            // Expected counts are 1, 1 and 2. Unchanged v1 content is served from the store, while
            // the server's file changing to v2 causes a second download.
            foreach (var (build, downloads) in new[] { ("v1", 1), ("v1", 1), ("v2", 2) })
            {
                ServerFile(executor, Encoding.UTF8.GetBytes(build));
                Assert.Equal(build, await (await Send("GET", $"Discovery/download/pattern-executor/linux/{arch}?agentId=4")).Content.ReadAsStringAsync());
                Assert.Equal(downloads, await Count($"/download/pattern-executor/linux/{arch}"));
            }
            // No files exist for arch+"n", so both engines are expected to answer NotImplemented.
            foreach (string engine in new[] { "go-runtime", "pattern-executor" })
                Assert.Equal(HttpStatusCode.NotImplemented, (await Send("GET", $"Discovery/download/{engine}/linux/{arch}n")).StatusCode);

            // Windows keeps two builds (its two architectures): a third, newer one drops the stale build.
            string stale = store.UpdateExecutor("windows", arch, "pattern-executor", Encoding.UTF8.GetBytes(arch + " v1"));
            store.UpdateExecutor("windows", arch + "b", "pattern-executor", Encoding.UTF8.GetBytes(arch + "b v1"));
            store.UpdateExecutor("windows", arch, "pattern-executor", Encoding.UTF8.GetBytes(arch + " v2"));
            // UpdateExecutor returns an identifier for the build it stored, and FindExecutor with
            // the first v1 identifier must now give null.
            Assert.Null(store.FindExecutor("windows", arch, stale));
        }

        [Fact]
        public async Task AgentBuildOfAKnownVersionIsFetchedOnceThenServedFromTheStore()
        {
            string arch = $"t{Guid.NewGuid():N}"[..9];
            ServerFile($"agentbuild/download/linux/{arch}/full/agent-3.1.7.bin", Encoding.UTF8.GetBytes("agent 3.1.7"));

            // The version is expected to come from the seeded file name agent-3.1.7.bin.
            var version = JsonNode.Parse(await (await Send("GET", $"AgentBuild/version/linux/{arch}/full")).Content.ReadAsStringAsync())!;
            Assert.Equal("3.1.7", version["version"]!.ToString());
            for (int i = 0; i < 2; i++)
                Assert.Equal("agent 3.1.7", await (await Send("GET", $"AgentBuild/download/linux/{arch}/full")).Content.ReadAsStringAsync());
            Assert.Equal(1, await Count($"/agentbuild/download/linux/{arch}/full"));
        }

        /// <summary>
        /// The last row, a text/plain recording, is expected to be refused with BadRequest and
        /// never reach the server.
        /// </summary>
        [Theory]
        [InlineData("Agent/logs/upload/4", "text/plain", "/api/agent/logs/upload/4")]
        [InlineData("Redhat/upload/crts/4", "application/x-x509-ca-cert", "/api/redhat/upload/crts/4")]
        [InlineData("Rdp/store/recordings/4/s1", "video/webm", "/api/rdp/store/recordings/4/s1")]
        [InlineData("Rdp/store/recordings/4/s2", "text/plain", null)]
        public async Task UploadIsSentOnAsFile(string url, string type, string serverPath)
        {
            byte[] bytes = Enumerable.Range(0, 300).Select(b => (byte)b).ToArray();
            var part = new ByteArrayContent(bytes);
            part.Headers.ContentType = new MediaTypeHeaderValue(type);
            // The part is posted as "agentfile" but is expected to reach the server as "file",
            // keeping its file name.
            var form = new MultipartFormDataContent { { part, "agentfile", "agent.log" } };

            var response = await Send("POST", url, form);

            if (serverPath == null)
            {
                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                Assert.Equal(0, await Count("/api/rdp/"));
                return;
            }
            var answer = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
            Assert.Equal(serverPath, answer["path"]!.ToString());
            Assert.Equal(_token, answer["authorization"]!.ToString());
            Assert.Equal("file", answer["files"]![0]!["name"]!.ToString());
            Assert.Equal("agent.log", answer["files"]![0]!["fileName"]!.ToString());
            // savedAs is where the central server wrote the upload, so the bytes are compared with
            // what was sent.
            Assert.Equal(bytes, File.ReadAllBytes(answer["files"]![0]!["savedAs"]!.ToString()));
        }

        [Fact]
        public async Task ServerErrorsComeBackToTheAgentAndARelayThatNeverLeavesAnswersNoStatus()
        {
            // The service is expected to pass the server's 503 through with an empty body.
            await Central.Fail("/agent/sysinfo", 503);
            var failed = await Send("POST", "Agent/sysinfo", Json(new { agentId = 4 }));
            Assert.Equal(HttpStatusCode.ServiceUnavailable, failed.StatusCode);
            Assert.Equal("", await failed.Content.ReadAsStringAsync());

            // No repofile 404 was seeded, so the download answers NotImplemented.
            var missing = await Send("GET", "Agent/download/repofile/404");
            Assert.Equal(HttpStatusCode.NotImplemented, missing.StatusCode);

            // With the failure set to 0, the service is expected to return no status at all, so
            // the client's send throws HttpRequestException.
            await Central.Fail("/agent/refreshinfo", 0);
            await Assert.ThrowsAsync<HttpRequestException>(() => Send("POST", "Agent/refreshinfo", Json(new { agentId = 4 })));

            // A GET with a body to categoryfilemap is expected to throw as well. The count of 0
            // shows the request never reached the server.
            await Assert.ThrowsAsync<HttpRequestException>(() => Send("GET", "Agent/categoryfilemap/5", Json(new { agentId = 4 })));
            Assert.Equal(0, await Count("/api/agent/categoryfilemap/"));
        }
    }
}
