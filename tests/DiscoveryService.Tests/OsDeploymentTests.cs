/*
 * Drives the running service's OS-deployment features end to end over HTTP, UDP and the central
 * server's websocket. Every test shares one ServiceFixture, so all of them see the same process,
 * poller id and Central recorder. Relay requests are checked against the echo that the central
 * server returns. validate_os_image is started by pushing an EXECUTE_POLLER_TASK message, and the
 * test then waits for the WS SEND that carries the same request UUID. The PXE test creates the PXE
 * folder and deletes it in a finally block. Run calls wimlib-imagex to inspect WIM files without
 * going through the service's own parser.
 */
using DiscoveryService.Wim;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace DiscoveryService.Tests
{
    /// <summary>
    /// OS deployment (relays, image upload, PXE build, validate_os_image, the PXE probe) through the running service and the stand-in.
    /// Data/install.wim: a real WIM of two images made by wimlib-imagex (capture, append), with the WINDOWS
    /// properties an install image holds set by `wimlib-imagex info --image-property`.
    /// </summary>
    [Collection("service")]
    public class OsDeploymentTests
    {
        private readonly ServiceFixture _service;
        private CentralServer Central => _service.Central;
        /// <summary>
        /// Walking three folders up from the test assembly's output folder (for example
        /// bin/Debug/&lt;framework&gt;) reaches the project folder, so the WIM is read from Data in
        /// the source tree.
        /// </summary>
        private static readonly string InstallWim = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "Data", "install.wim"));

        public OsDeploymentTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// Reads all of standard output before WaitForExit, because a child process blocked on a
        /// full pipe would never exit. A nonzero exit code fails the test. Standard error is not
        /// redirected.
        /// </summary>
        private static string Run(string file, string arguments)
        {
            using var process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true });
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }

        [Fact]
        public async Task RelaysReachTheServerWithTheAgentsOrThePollersToken()
        {
            // Waits until the central server has seen a refresh call from the poller, so the
            // relays below run after the poller's refresh.
            await Central.WaitFor("/api/poller/refresh");
            const string agent = "Bearer agent-token";
            // Each tuple holds the HTTP method, the path under api/OS_Deployment, the
            // Authorization header sent to the service (null sends none), and the header the
            // central server should receive. The passcode and poller/installation routes always
            // forward the poller token. An agent token on search or POST installation is forwarded
            // as is. A bare "Bearer" or a missing header falls back to the poller token.
            foreach (var (method, path, auth, sent) in new[]
            {
                ("GET", "deployment/passcode/4711", agent, Shared.Token),
                ("POST", "osd/image/search/byqual?offset=2&size=5", agent, agent),
                ("POST", "installation/5", agent, agent),
                ("PATCH", "installation/5", "Bearer", Shared.Token),
                ("POST", "installation/5", null, Shared.Token),
                ("PATCH", "installation/5", null, Shared.Token),
                ("POST", "poller/installation/6", agent, Shared.Token),
                ("PATCH", "poller/installation/6", agent, Shared.Token),
            })
            {
                // Every request carries state s17, so the installation relays can be checked for
                // keeping the body and adding pollerId.
                var request = new HttpRequestMessage(new HttpMethod(method), "api/OS_Deployment/" + path) { Content = JsonContent.Create(new { state = "s17" }) };
                if (auth != null) request.Headers.TryAddWithoutValidation("Authorization", auth);
                var response = await _service.Http.SendAsync(request);
                var echo = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;

                // The echoed path is lowercase and has no query string. For example,
                // "osd/image/search/byqual?offset=2&size=5" is expected as "POST
                // /api/os_deployment/osd/image/search/byqual".
                Assert.Equal($"{method} /api/os_deployment/{path.Split('?')[0]}", $"{echo["method"]} {echo["path"]}");
                Assert.Equal(sent, echo["authorization"]!.ToString());
                // Only installation routes are checked for the body, where pollerId must equal
                // Shared.PollerId.
                if (path.Contains("installation"))
                    Assert.Equal($"s17 {Shared.PollerId}", $"{echo["body"]!["state"]} {echo["body"]!["pollerId"]}");
            }
        }

        [Fact]
        public async Task UploadedImageIsStoredUnderANewFolderWithItsName()
        {
            var bytes = File.ReadAllBytes(InstallWim);
            var content = new ByteArrayContent(bytes);
            // The file name in Content-Disposition names the stored file. The second upload below
            // leaves this header out and gets 400.
            content.Headers.TryAddWithoutValidation("Content-Disposition", "attachment; filename=\"s18.wim\"");
            var answer = JsonNode.Parse(await (await _service.Http.PostAsync("api/OS_Deployment/poller/osimages/upload", content)).Content.ReadAsStringAsync())!;

            // The image is stored at OSIMAGEPATH/<folderId from the reply>/s18.wim. The test
            // deletes that folder afterwards so uploads don't pile up across runs.
            string path = Path.Combine(Shared.OSIMAGEPATH, answer["folderId"]!.ToString(), "s18.wim");
            Assert.Equal(path, answer["filePath"]!.ToString());
            Assert.Equal(bytes, File.ReadAllBytes(path));
            Directory.Delete(Path.GetDirectoryName(path)!, true);

            var nameless = await _service.Http.PostAsync("api/OS_Deployment/poller/osimages/upload", new ByteArrayContent(bytes));
            Assert.Equal(400, (int)nameless.StatusCode);
        }

        [Fact]
        public async Task ValidateOsImageRepliesOnTheEventChannel()
        {
            // Waits until the service has subscribed on the websocket, so the pushed tasks below
            // come after the subscription.
            await Central.WaitFor("/websocket", r => r["method"]!.ToString() == "WS SUBSCRIBE");
            // A GUID in the folder name keeps the served URL and the cleanup apart between runs.
            string folder = Path.Combine(Shared.OSIMAGEPATH, $"b3-{Guid.NewGuid():N}");
            Directory.CreateDirectory(folder);
            string image = Path.Combine(folder, "b3.wim");
            File.Copy(InstallWim, image);
            // The password is random, so the log check at the end shows that this exact value was
            // never logged.
            string password = $"pw-{Guid.NewGuid():N}";

            async Task<JsonNode> Validate(string imagePath, string user = null)
            {
                string uuid = Guid.NewGuid().ToString();
                await Central.Push(System.Text.Json.JsonSerializer.Serialize(new { type = "EXECUTE_POLLER_TASK", workType = "validate_os_image", pollerId = Shared.PollerId, requestUuid = uuid, imagePath, sharedDriveUsername = user, sharedDrivePassword = password }));
                // Selects the reply whose body contains this request's UUID, so replies to the
                // other Validate calls are not taken.
                var reply = await Central.WaitFor("/websocket", r => r["method"]!.ToString() == "WS SEND" && r["body"]!.ToString().Contains(uuid), 15);
                Assert.Equal("/app/execute-task/poller/event", reply["headers"]!["destination"]!.ToString());
                return CentralServer.Body(reply);
            }

            var missing = await Validate(Path.Combine(folder, "missing.wim"));
            Assert.Equal("PATH_NOT_FOUND", missing["errorType"]!.ToString());
            // A failed validation reports errorType and has no status field at all.
            Assert.Null(missing["status"]);

            // wimgapi.dll does not load here: the reply has the size and URL but no osVersion/architecture.
            var present = await Validate(image);
            Assert.True(present["status"]!.GetValue<bool>());
            Assert.Equal(new FileInfo(image).Length, present["metadata"]!["totalSize"]!.GetValue<long>());
            // The URL is PollerURL + "/osimages/" + folder name + file name, for example
            // .../osimages/b3-<guid>/b3.wim.
            Assert.Equal($"{GlobalSet.PollerURL}/osimages/{Path.GetFileName(folder)}/b3.wim", present["metadata"]!["ImageURL"]!.ToString());
            // Deployment clients fetch the image there; the poller's other files beside it are not served.
            Assert.Equal(File.ReadAllBytes(image), await _service.Http.GetByteArrayAsync(present["metadata"]!["ImageURL"]!.ToString()));
            Assert.True(File.Exists(Path.Combine(Shared.OSIMAGEPATH, "config.ini")));
            // config.ini is in OSIMAGEPATH, but a request for it returns 404.
            Assert.Equal(404, (int)(await _service.Http.GetAsync("osimages/config.ini")).StatusCode);
            Directory.Delete(folder, true);

            // A private share: the share login (mpr.dll) is not to be had here, which reads as refused credentials.
            var share = await Validate(@"\\127.0.0.1\images\b3.wim", @"LAB\deploy");
            Assert.Equal("AUTH_FAILED", share["errorType"]!.ToString());
            Assert.Contains(@"\\127.0.0.1\images", share["errorMessage"]!.ToString());
            // The log file read here is BaseDirectory/Logs/<AppDomain friendly name>.log.
            Assert.DoesNotContain(password, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Logs", AppDomain.CurrentDomain.FriendlyName + ".log")));
        }

        [Fact]
        public void WimXmlOfARealImageGivesVersionArchitectureAndLanguages()
        {
            string xmlFile = Path.GetTempFileName();
            Run("wimlib-imagex", $"info \"{InstallWim}\" --extract-xml \"{xmlFile}\"");
            // Each IMAGE element is parsed on its own, together with its INDEX attribute, just as
            // the service would receive it.
            var images = XDocument.Parse(File.ReadAllText(xmlFile)).Root!.Elements("IMAGE")
                .Select(node => WimXmlParser.Parse(node.ToString(), int.Parse(node.Attribute("INDEX")!.Value))).ToList();
            File.Delete(xmlFile);

            // Each entry reads "index description version architecture languages". The 64-bit
            // image reports its architecture as "bit_64", and the second image reports "ARM64".
            Assert.Equal(new[] { "1 Windows 10 Pro 10.0.19041.1 bit_64 en-US", "2 Windows 11 Home 10.0.22621.1 ARM64 de-DE" },
                images.Select(i => $"{i.Index} {i.Description} {i.osVersion} {i.Architecture} {string.Join(",", i.Languages)}"));
            Assert.Equal("Microsoft® Windows® Operating System", images[0].Name);
            Assert.Equal(3, images[0].TotalBytes);
            Assert.Equal("2026-12-14 10:09:22Z", images[0].Created!.Value.ToString("u"));
        }

        [Fact]
        public async Task PxeProbeAndBuildNeedThePxeFolderAndBuildPutsOsdAppIntoBootWim()
        {
            // The PXE folder sits beside the base directory. The test expects it to be absent at
            // the start.
            string pxe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "PXE"));
            // Binds an ephemeral local port and connects to the service port, so ReceiveAsync only
            // takes the service's datagrams.
            using var udp = new UdpClient(0, AddressFamily.InterNetwork);
            udp.Connect("127.0.0.1", ServiceFixture.Port);
            async Task<string> Probe()
            {
                await udp.SendAsync(Encoding.UTF8.GetBytes("ZENRERIX_WINPXE_POLLER?"));
                // Waits 1500 ms for an answer; null means no answer came.
                try { return Encoding.UTF8.GetString((await udp.ReceiveAsync(new CancellationTokenSource(1500).Token)).Buffer); }
                catch (OperationCanceledException) { return null; }
            }

            Assert.False(Directory.Exists(pxe));
            Assert.Null(await Probe());
            // Without the PXE folder, the probe gets no answer and buildpxe returns only "PXE Not
            // available.".
            Assert.Equal("PXE Not available.\n", await _service.Http.GetStringAsync("api/OS_Deployment/poller/buildpxe"));

            Directory.CreateDirectory(Path.Combine(pxe, "Boot"));
            try
            {
                File.Copy(InstallWim, Path.Combine(pxe, "Boot", "boot.wim"));
                // With boot.wim present but no OSDApp.exe, the build still mounts and unmounts the
                // image and reports the missing file in between.
                Assert.Matches("(?s)Mounting image.*OSDApp.exe not found.\n.*Unmounting image", await _service.Http.GetStringAsync("api/OS_Deployment/poller/buildpxe"));
                File.WriteAllText(Path.Combine(pxe, "OSDApp.exe"), "osd");
                // Once boot.wim and OSDApp.exe both exist, the probe is answered with the
                // service's port.
                Assert.Equal($"ZENRERIX_WINPXE_POLLER_HERE:{ServiceFixture.Port}", await Probe());

                string output = await _service.Http.GetStringAsync("api/OS_Deployment/poller/buildpxe");
                Assert.Matches("(?s)Mounting image.*Saving image.*Unmounting image.*Success\n$", output);
                Assert.DoesNotContain("exited with code", output);
                // wimlib-imagex lists image 1 of boot.wim to confirm that OSDApp.exe was written
                // into Windows/System32.
                Assert.Contains("/Windows/System32/OSDApp.exe", Run("wimlib-imagex", $"dir \"{Path.Combine(pxe, "Boot", "boot.wim")}\" 1"));
                // The build's mnt_* mount folders must be gone afterwards.
                Assert.Empty(Directory.GetDirectories(pxe, "mnt_*"));
            }
            finally
            {
                // Removes the PXE folder even when an assertion fails, so the precondition on
                // Directory.Exists holds the next time.
                Directory.Delete(pxe, true);
            }
        }
    }
}
