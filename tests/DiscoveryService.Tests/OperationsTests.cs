/*
 * Runs operational commands end to end. Each test queues a work item at the CentralServer fixture,
 * waits for the service's worker to act on it, and then checks the requests the server recorded,
 * files under DATADIR and the server's file folders. A test can wait in two ways: Patched only
 * listens for a command's state PATCH, while RefreshUntil also pushes EXECUTE_POLLER_TASK so that
 * refresh cycles run. Served places the installers, packages and 7z archives built here where the
 * server hands them out. The service fixture and the SSH class fixture outlive single tests, so
 * tests clear their own output folders and use distinct ids.
 */
using DiscoveryService.Utils;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json.Nodes;

namespace DiscoveryService.Tests
{
    /// <summary>
    /// Operational commands queued at the stand-in and run by the service's worker.
    /// DATADIR (upgrade status files and backup) is moved into the stand-in's temp folder.
    /// </summary>
    [Collection("service")]
    public class OperationsTests : IClassFixture<OperationsTests.SshTarget>
    {
        /// <summary>
        /// Shared by every class in the "service" collection; it supplies Central and the Http
        /// client aimed at the service itself.
        /// </summary>
        private readonly ServiceFixture _service;
        private CentralServer Central => _service.Central;

        /// <summary>
        /// Asking for SshTarget makes xUnit build it once for this class, before the first test, so
        /// sshd is listening before any agent test runs.
        /// </summary>
        public OperationsTests(ServiceFixture service, SshTarget ssh)
        {
            _service = service;
            // This static is read by the service code running in this process. xUnit builds a new
            // instance per test, so the value is set before each test queues anything that writes
            // under DATADIR.
            Shared.DATADIR = Path.Combine(Central.DataDir, "ProgramData");
        }

        /// <summary>
        /// The target is sent as null when omitted. The command id comes from the server's "id"
        /// field, and a response without it throws.
        /// </summary>
        private async Task<int> Queue(string workType, object target = null) =>
            (await Central.Queue(new { workType, target }))["id"]!.GetValue<int>();

        /// <summary>
        /// Only observes and never pushes, so it suits states the worker reports as soon as it
        /// takes a command. The body's "state" must equal the given value exactly.
        /// </summary>
        private Task<JsonObject> Patched(int id, string state) => Central.WaitFor($"/api/pollercommand/{id}",
            r => r["path"]!.ToString() == $"/api/pollercommand/{id}" && CentralServer.Body(r)!["state"]!.ToString() == state, 120);

        // Refreshes without commands move upgrade results and wake-on-LAN rows on; a push asks for one.
        private async Task<JsonObject> RefreshUntil(string path, Func<JsonObject, bool> accept)
        {
            // Checks before each push, so an already recorded match returns at once. There are at
            // most 40 rounds of 1.5 s, roughly a minute plus request time.
            for (int i = 0; i < 40; i++)
            {
                var found = (await Central.Requests(path)).FirstOrDefault(accept);
                if (found != null) return found;
                await Central.Push("EXECUTE_POLLER_TASK");
                await Task.Delay(1500);
            }
            throw new TimeoutException($"No request to {path} after 40 refreshes.");
        }

        // The local state that the pending-command check reads at the next start, once it names this command.
        private static async Task<string> LocalCommandState(int id)
        {
            // Starting from the empty string makes the loop read the file at least once.
            string state = "";
            // Up to 50 reads at 100 ms, about 5 s. The last read is returned even if it never
            // reached "id|Completed|", so callers assert the prefix themselves.
            for (int i = 0; i < 50 && !state.StartsWith($"{id}|Completed|"); i++)
            {
                // The file holds base64 of UTF-8 text. A missing file throws instead of being
                // retried.
                state = Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(Shared.CommandStateFilePath)));
                await Task.Delay(100);
            }
            return state;
        }

        // A Windows Installer package with the given ProductName and ProductVersion, made by msitools' wixl;
        // returns it with its ProductCode.
        private static (byte[] Msi, string Code) Msi(string product, string version)
        {
            // A new temp folder per call keeps packages apart. The product GUID is uppercased and
            // used as the Product Id.
            string dir = Directory.CreateTempSubdirectory().FullName, code = Guid.NewGuid().ToString().ToUpperInvariant();
            File.WriteAllText(Path.Combine(dir, "package.wxs"), $"""
                <Wix xmlns="http://schemas.microsoft.com/wix/2006/wi">
                  <Product Id="{code}" Name="{product}" Version="{version}" Manufacturer="test" Language="1033" UpgradeCode="{Guid.NewGuid()}">
                    <Package Compressed="yes"/>
                  </Product>
                </Wix>
                """);
            // The exit code is not checked. If no package is written, the ReadAllBytes below
            // throws FileNotFoundException.
            Process.Start(new ProcessStartInfo("wixl", "-o package.msi package.wxs") { WorkingDirectory = dir })!.WaitForExit();
            // The code is returned in braces, as in "{ABC…}", which is the form the upgrade log
            // assertion expects.
            return (File.ReadAllBytes(Path.Combine(dir, "package.msi")), "{" + code + "}");
        }

        /// <summary>
        /// Deleting and recreating the folder leaves exactly one file in it, so a build served by
        /// an earlier test cannot be picked up. Content is stored under Central.DataDir/files/path.
        /// </summary>
        private string Served(string path, string name, byte[] content)
        {
            string folder = Path.Combine(Central.DataDir, "files", path);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, name), content);
            return Path.Combine(folder, name);
        }

        [Fact]
        public async Task UploadLogSendsTheZippedLogsAsFileAndPatchesSuccess()
        {
            int id = await Queue("upload_log");
            await Patched(id, "success");

            var upload = await Central.WaitFor($"/api/poller/logs/upload/{Shared.PollerId}");
            // The upload is multipart, and its file part carries the form field name "file".
            Assert.Contains("name=\"file\"", upload["body"]!.ToString());
            // Single fails both when no zip and when more than one zip ends in this poller's
            // suffix.
            string zip = Directory.GetFiles(Path.Combine(Central.DataDir, "uploads"), $"*poller_{Shared.PollerId}_logs.zip").Single();
            using var archive = ZipFile.OpenRead(zip);
            // At least one archived log must be non-empty.
            Assert.Contains(archive.Entries, e => e.Length > 0);
        }

        [Fact]
        public async Task UpgradeDownloadsBacksUpRunsTheUpdaterAndReportsTheVersionOnAnIdleRefresh()
        {
            // 9.1.0 differs from the service's own version, so the worker goes on to download it.
            var (build, code) = Msi("Poller", "9.1.0");
            // The folder includes the architecture value from SysUtility so that it matches the
            // worker's download path.
            Served($"pollerbuild/download/windows/{SysUtility.GetArchitectureBitValue()}", "poller-9.1.0.msi", build);
            string backup = Path.Combine(Shared.DATADIR, "backup");

            int id = await Queue("upgrade_poller");
            await Patched(id, "in_progress");

            // Polls up to 100 × 100 ms. The log is checked for "msiexec" because the file can
            // exist before the installer step is written to it.
            for (int i = 0; i < 100 && !(File.Exists(Path.Combine(backup, "Updater.log")) && File.ReadAllText(Path.Combine(backup, "Updater.log")).Contains("msiexec")); i++)
                await Task.Delay(100);
            Assert.Contains($"msiexec.exe -> 0 Installed Poller as {code}", File.ReadAllText(Path.Combine(backup, "Updater.log")));
            // In the C# literal, \\\" becomes \" in the expected text, a JSON-escaped quote. The
            // test thus expects upgrade.json to hold the command line with the backup path, two
            // spaces before URL and before AUTH, and the server's port and auth.
            Assert.Contains($"/i \\\"{backup}/Upgrade.msi\\\" /qn  URL=127.0.0.1 PROTOCOLS=http PORT={CentralServer.Port}  AUTH={CentralServer.SecureAuth}",
                File.ReadAllText(Path.Combine(backup, "upgrade.json")));
            Assert.True(File.Exists(Path.Combine(backup, "config.ini")));
            // The downloaded package is kept byte-for-byte as Upgrade.msi in the backup folder.
            Assert.Equal(build, File.ReadAllBytes(Path.Combine(backup, "Upgrade.msi")));

            // The updater leaves this service at its own version, and that is what the idle refresh reports.
            var result = await RefreshUntil($"/api/pollercommand/{id}", r => r["path"]!.ToString() == $"/api/pollercommand/{id}" && CentralServer.Body(r)!["state"]!.ToString() == "failed");
            // The failure compares the build version with the service's configured version. Here
            // that is 9.1.0 against Shared.Configuration.PollerVersion.
            Assert.Equal($"Poller upgrade failed build version is 9.1.0 and current version is {Shared.Configuration.PollerVersion}.",
                CentralServer.Body(result)!["result"]!.ToString());
            // The per-command status file CMD_{id}.json must be gone once the result is reported.
            Assert.False(File.Exists(Path.Combine(Shared.DATADIR, $"CMD_{id}.json")));
        }

        [Fact]
        public async Task UpgradeToTheSameVersionDownloadsNothingAndIsReportedFailed()
        {
            string version = Shared.Configuration.PollerVersion;
            // The served bytes are not a package, so the test would break if the worker downloaded
            // and ran them.
            Served($"pollerbuild/download/windows/{SysUtility.GetArchitectureBitValue()}", $"poller-{version}.msi", "same"u8.ToArray());
            // Requests carry an increasing "n". Only those with a larger n are treated as caused
            // by this test.
            long since = (await Central.Requests()).Max(r => r["n"]!.GetValue<long>());

            int id = await Queue("upgrade_poller");
            // No in_progress wait here: with equal versions the failure only shows up on a
            // refresh.
            var result = await RefreshUntil($"/api/pollercommand/{id}", r => CentralServer.Body(r)!["state"]!.ToString() == "failed");

            Assert.Equal($"Poller upgrade failed build version is {version} and current version is {version}.", CentralServer.Body(result)!["result"]!.ToString());
            var after = (await Central.Requests()).Where(r => r["n"]!.GetValue<long>() > since).Select(r => r["path"]!.ToString()).ToList();
            // The version endpoint is still queried; only the download is skipped.
            Assert.Contains(after, p => p.StartsWith("/api/pollerbuild/version/"));
            Assert.DoesNotContain(after, p => p.StartsWith("/api/pollerbuild/download/"));
            Assert.DoesNotContain((await Central.Requests($"/api/pollercommand/{id}")), r => CentralServer.Body(r)!["state"]!.ToString() == "in_progress");
        }

        // A 7z archive of the given files, made by Debian's 7-Zip.
        private byte[] SevenZip(params (string Name, string Text)[] files)
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            foreach (var (name, text) in files)
            {
                // Names containing '/' get their subfolders created first.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, name))!);
                File.WriteAllText(Path.Combine(dir, name), text);
            }
            // Only top-level names are passed, once each. For example, "patchxmlstemp/kb5001.xml"
            // adds the folder "patchxmlstemp", and the archive keeps the relative path. -bd turns
            // off the progress indicator.
            Process.Start(new ProcessStartInfo("7zz", "a -bd archive.7z " + string.Join(' ', files.Select(f => f.Name.Split('/')[0]).Distinct()))
            { WorkingDirectory = dir, RedirectStandardOutput = true })!.WaitForExit();
            return File.ReadAllBytes(Path.Combine(dir, "archive.7z"));
        }

        /// <summary>
        /// The repository is kept per tenant. For example, "t6" maps to
        /// BaseDirectory/patchmirror/t6/patch_repo.
        /// </summary>
        private static string PatchRepo(string tenant) => Path.Combine(AppContext.BaseDirectory, "patchmirror", tenant, "patch_repo");

        private static void ClearPatchRepo(string tenant)
        {
            // Clearing it stops files from an earlier run from satisfying WaitForFile.
            if (Directory.Exists(PatchRepo(tenant))) Directory.Delete(PatchRepo(tenant), true);
        }

        private async Task WaitForFile(string path)
        {
            // Waits up to 150 × 200 ms, 30 s. The failure message is the path.
            for (int i = 0; i < 150 && !File.Exists(path); i++) await Task.Delay(200);
            Assert.True(File.Exists(path), path);
        }

        [Fact]
        public async Task PatchSyncUnpacksEachPlatformIntoPatchRepoAndAgentsDownloadFromThere()
        {
            ClearPatchRepo("t6");
            // The XML sits inside patchxmlstemp in the archive.
            Served("poller/patchfile/windows", "windows.7z", SevenZip(("patchxmlstemp/kb5001.xml", "<kb id='5001'/>")));

            int id = await Queue("poller_patch_data_sync", new { type = "PatchSyncCommandTarget", tenantIdentifier = "t6", platforms = new Dictionary<string, string> { ["windows"] = "windows" } });
            await Patched(id, "received");
            // The XML is expected directly under windows, with the patchxmlstemp level removed.
            await WaitForFile(Path.Combine(PatchRepo("t6"), "windows", "kb5001.xml"));

            var download = await Central.WaitFor("/api/poller/patchfile/windows");
            // The download asks for a range from offset zero, "bytes=0-".
            Assert.Equal("bytes=0-", download["headers"]!["Range"]!.ToString());
            Assert.False(Directory.Exists(Path.Combine(PatchRepo("t6"), "windows", "patchxmlstemp")));
            // The service's own agent endpoint serves the file from the patch repository.
            Assert.Equal("<kb id='5001'/>", await _service.Http.GetStringAsync("api/Agent/download/patchdb?fileName=kb5001.xml"));
            // No request for the patch file reaches the central server; it is answered locally.
            Assert.Empty(await Central.Requests("/api/agent/download/patchdb"));
        }

        [Fact]
        public async Task PatchFileTheServerRefusesLeavesThatPlatformsDataAlone()
        {
            ClearPatchRepo("t6r");
            string ubuntu = Path.Combine(PatchRepo("t6r"), "ubuntu");
            Directory.CreateDirectory(ubuntu);
            File.WriteAllText(Path.Combine(ubuntu, "old.xml"), "old");
            Served("poller/patchfile/unix_ubuntu", "unix_ubuntu.7z", SevenZip(("new.xml", "new")));
            Served("poller/patchfile/windows", "windows.7z", SevenZip(("kb6.xml", "6")));
            // Fail takes the path without the /api prefix, but requests are recorded with /api, as
            // the Requests check below shows.
            await Central.Fail("/poller/patchfile/unix_ubuntu", 403);

            await Queue("poller_patch_data_sync", new { type = "PatchSyncCommandTarget", tenantIdentifier = "t6r",
                platforms = new Dictionary<string, string> { ["unix_ubuntu"] = "ubuntu", ["windows"] = "windows" } });
            await WaitForFile(Path.Combine(PatchRepo("t6r"), "windows", "kb6.xml"));

            Assert.Contains(await Central.Requests("/api/poller/patchfile/unix_ubuntu"), r => r["status"]!.GetValue<int>() == 403);
            // The refused platform's folder still holds only old.xml; nothing was removed or
            // added.
            Assert.Equal(new[] { "old.xml" }, Directory.GetFiles(ubuntu).Select(Path.GetFileName));
            // No downloaded archive for the refused platform is left in temp.
            Assert.False(File.Exists(Path.Combine(PatchRepo("t6r"), "temp", "unix_ubuntu.7z")));

            // Third-party data shares the windows folder: with windows refused it is merged in, and windows' data stays.
            Served("poller/patchfile/third_party_application", "third_party_application.7z", SevenZip(("tp6.xml", "tp")));
            // Windows is now refused, so windows.7z is not applied again in this sync.
            await Central.Fail("/poller/patchfile/windows", 403);
            await Queue("poller_patch_data_sync", new { type = "PatchSyncCommandTarget", tenantIdentifier = "t6r",
                platforms = new Dictionary<string, string> { ["windows"] = "windows", ["third_party_application"] = "third_party_application" } });
            await WaitForFile(Path.Combine(PatchRepo("t6r"), "windows", "tp6.xml"));
            // kb6.xml from the first sync survives, so a refused windows file leaves that folder's
            // data in place.
            Assert.True(File.Exists(Path.Combine(PatchRepo("t6r"), "windows", "kb6.xml")));
        }

        // The code wakes by a broadcast to 255.255.255.255 as well; only in the loopback-only namespace
        // is it routed, to lo.
        private static void RouteBroadcastToLoopback()
        {
            // Every interface must be loopback. Anywhere else the test fails here, before the
            // route is changed.
            Assert.All(NetworkInterface.GetAllNetworkInterfaces(), i => Assert.Equal(NetworkInterfaceType.Loopback, i.NetworkInterfaceType));
            // "replace" adds the route or overwrites it, so repeated calls from several tests do
            // not error.
            Process.Start("ip", "route replace broadcast 255.255.255.255 dev lo")!.WaitForExit();
        }

        /// <summary>
        /// Each tuple becomes a wolDetails entry whose id is the history id that the results are
        /// reported under.
        /// </summary>
        private async Task<int> WakeUp(int port, params (int HistoryId, string Ip, string Mac)[] details) => await Queue("wake_on_lan", new
        {
            type = "WakeUpNowCommandTarget", wolport = port,
            wolDetails = details.Select(d => new { id = d.HistoryId, ipAddress = d.Ip, macAddress = d.Mac }).ToArray()
        });

        private static bool WolStatus(JsonObject r, int status) => CentralServer.Body(r)!["wolStatus"]!.GetValue<int>() == status;

        [Fact]
        public async Task WakeOnLanSendsMagicPacketsToEveryTargetThenReportsSuccessWhenTheyAnswerPing()
        {
            RouteBroadcastToLoopback();
            // Binding before queuing ensures no packet is sent before anyone listens.
            using var listener = new UdpClient(new IPEndPoint(IPAddress.Any, 40906));

            int id = await WakeUp(40906, (6101, "127.0.0.1", "0A:1B:2C:3D:4E:5F"), (6103, "127.0.0.2", "0A:1B:2C:3D:4E:60"));
            var macs = new HashSet<byte>();
            // A HashSet of last MAC bytes ignores repeats, since each target may arrive more than
            // once (for example by unicast and by broadcast). The loop ends once both targets are
            // seen.
            while (macs.Count < 2)
            {
                // Each packet gets at most 60 s.
                var packet = (await listener.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(60))).Buffer;
                Assert.Equal(512, packet.Length);
                var mac = packet.Skip(6).Take(6).ToArray();
                // The first 102 bytes form a magic packet: 6 bytes of 0xFF, then the MAC 16 times
                // (6 + 16 × 6 = 102). The MAC is taken from bytes 6 to 11.
                Assert.Equal(Enumerable.Repeat((byte)0xFF, 6).Concat(Enumerable.Repeat(mac, 16).SelectMany(b => b)), packet.Take(102));
                // Both MACs share their first five bytes, so only the last byte (5F or 60) tells
                // the targets apart.
                Assert.Equal(new byte[] { 0x0A, 0x1B, 0x2C, 0x3D, 0x4E }, mac.Take(5));
                macs.Add(mac[5]);
            }

            await Patched(id, "success");
            Assert.StartsWith($"{id}|Completed|", await LocalCommandState(id));
            foreach (int history in new[] { 6101, 6103 })
            {
                // INITIATED is reported without a push. SUCCESS needs refreshes, and both loopback
                // addresses answer ping.
                await Central.WaitFor($"/api/asset/wolhistory/{history}", r => WolStatus(r, (int)Operations.WOLStatus.INITIATED));
                await RefreshUntil($"/api/asset/wolhistory/{history}", r => WolStatus(r, (int)Operations.WOLStatus.SUCCESS));
            }
            // The predicate ignores the request and checks only that the local database no longer
            // holds either history id.
            await RefreshUntil("/api/poller/refresh", _ => !Shared.dbManager.GetWolDetail().Any(w => w.historyID is 6101 or 6103));
        }

        [Fact]
        public async Task WakeOnLanHostThatDoesNotAnswerPingIsReportedFailedAndItsRowDeleted()
        {
            RouteBroadcastToLoopback();

            await WakeUp(40907, (6102, "127.255.255.255", "0A:1B:2C:3D:4E:5F"));

            var failed = await RefreshUntil("/api/asset/wolhistory/6102", r => WolStatus(r, (int)Operations.WOLStatus.FAILED));
            // The remark text is compared exactly.
            Assert.Equal("Asset Failed to wake Up.", CentralServer.Body(failed)!["remark"]!.ToString());
            // A host that never answered must never be reported SUCCESS.
            Assert.DoesNotContain(await Central.Requests("/api/asset/wolhistory/6102"), r => WolStatus(r, (int)Operations.WOLStatus.SUCCESS));
            await RefreshUntil("/api/poller/refresh", _ => !Shared.dbManager.GetWolDetail().Any(w => w.historyID == 6102));
        }

        /// <summary>
        /// Debian's sshd on 127.0.0.1:22 with a test user that may sudo (sshd.sh beside this file).
        /// </summary>
        public sealed class SshTarget : IDisposable
        {
            /// <summary>
            /// The setup script receives both values, and the tests reuse Password as the
            /// credential sent to the worker.
            /// </summary>
            public const string User = "agenttest", Password = "Ag'ent6pw";
            private readonly Process _sshd;

            public SshTarget()
            {
                // The script is found by going up one level from ServiceFixture.Stubs.
                string script = Path.Combine(ServiceFixture.Stubs, "..", "tests", "DiscoveryService.Tests", "sshd.sh");
                // The last argument is a temp folder passed to the script.
                _sshd = Process.Start(new ProcessStartInfo("sh", new[] { script, User, Password, Path.Combine(Path.GetTempPath(), "sshd-agenttest") })
                { RedirectStandardError = true })!;
                // Stderr is drained in the background with a discarding handler, so a full pipe
                // cannot stall the script.
                _sshd.ErrorDataReceived += (_, _) => { };
                _sshd.BeginErrorReadLine();
                // Probes port 22 up to 100 times, 100 ms apart, and returns on the first
                // connection. If none succeeds the constructor still returns, and SSH-dependent
                // tests fail at login.
                for (int i = 0; i < 100; i++, Thread.Sleep(100))
                {
                    try { using var probe = new TcpClient("127.0.0.1", 22); return; }
                    catch (SocketException) { }
                }
            }

            public void Dispose()
            {
                // Kill(true) ends the whole process tree the script started, not only the shell.
                _sshd.Kill(true);
                _sshd.WaitForExit();
            }
        }

        /// <summary>
        /// The installer script writes here, and the tests read the file to learn how it was run.
        /// </summary>
        private const string Unit = "/etc/systemd/system/zenrerix_serviceops.service";

        // An agent installer as the target runs it (sudo, with the server URL and token): a unit file (with the
        // installer's own mode in it) and the uninstall script that the poller runs later, which removes both.
        private static readonly byte[] LinuxAgent = System.Text.Encoding.UTF8.GetBytes(
            $"#!/bin/sh\necho \"$(id -un) $(stat -c %a \"$0\") $*\" > {Unit}\n" +
            "u=/usr/local/bin/zenrerix_uninstall_discovery_agent.sh\n" +
            $"printf '#!/bin/sh\\nrm -f {Unit} %s\\n' $u > $u\nchmod 755 $u\n");

        private async Task<JsonObject> InstallAgents(string action, int progressId, string password, params string[] ips)
        {
            // Passwords are sent with an "encrypt:" prefix.
            int id = await Queue("agent_installation", new
            {
                type = "RemoteNetworkAgentCommandTarget", action, progressId, secureAuthToken = "agent-token-6",
                agentNetworkRest = new { name = $"agents-{progressId}", ipRangeType = "comma_separated_ips", ipList = ips, agentType = new[] { "discovery" } },
                credentialsList = new[] { new { name = $"cred-{progressId}", userName = SshTarget.User, password = "encrypt:" + password } },
            });
            await Patched(id, "success");
            // The final bulk update for this progressId ends the wait, so each call needs its own
            // progressId.
            var final = await Central.WaitFor($"/api/agentprogress/{progressId}/bulkupdate", r => CentralServer.Body(r)!["finalCall"]!.GetValue<bool>());
            Assert.StartsWith($"{id}|Completed|", await LocalCommandState(id));
            return CentralServer.Body(final)!.AsObject();
        }

        private static JsonNode Host(JsonObject progress, string ip) =>
            progress["agentIpAddressStatusRestList"]!.AsArray().Single(h => h!["ipAddress"]!.ToString() == ip)!;

        [Fact]
        public async Task AgentIsInstalledOverSshAndThroughRemComThenUninstalledFromBoth()
        {
            // Removing the unit file first stops a leftover from passing the content check.
            File.Delete(Unit);
            string windowsHost = Path.Combine(Path.GetTempPath(), "remcom", "127.0.0.2");
            if (Directory.Exists(windowsHost)) Directory.Delete(windowsHost, true);
            Served("agentbuild/download/unix/bit_64/discovery", "zenrerix-agent.sh", LinuxAgent);
            // The product name that the poller looks the installed agent up by (agentTypeProductNameMapping).
            var (agent, code) = Msi("Zenrerix ServiceOps WinAgent", "3.2.1");
            Served("agentbuild/download/windows/bit_64/discovery", "zenrerix-agent.msi", agent);
            // ${IdentifyingNumber} in the uninstall query is replaced with the installed product's
            // code.
            Served("poller/agentinstallation/queries", "queries.json", System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new[]
            {
                new { name = "discovery", psexe = new[] { new { type = "agent_uninstallation", query = "msiexec.exe /x ${IdentifyingNumber} /qn" } } },
            }));

            var installed = await InstallAgents("install", 6201, SshTarget.Password, "127.0.0.1", "127.0.0.2");

            Assert.Equal("unix", Host(installed, "127.0.0.1")["platform"]!.ToString());
            Assert.Equal("windows", Host(installed, "127.0.0.2")["platform"]!.ToString());
            // The host's JSON is the failure message, so its errorLog shows up when an assertion
            // fails.
            Assert.All(new[] { "127.0.0.1", "127.0.0.2" }, ip => Assert.True(Host(installed, ip)["status"]!.GetValue<bool>(), Host(installed, ip).ToJsonString()));
            // The content shows the installer ran as root, was mode 755, and got the server URL
            // and token as arguments.
            Assert.Equal($"root 755 {CentralServer.Url} agent-token-6\n", File.ReadAllText(Unit));
            // Exactly one installed-product record must exist on the Windows host.
            string product = File.ReadAllText(Directory.GetFiles(Path.Combine(windowsHost, "ProgramData", "msiexec")).Single());
            Assert.StartsWith($"IdentifyingNumber={code}\nName=Zenrerix ServiceOps WinAgent\nVersion=3.2.1\n", product);
            Assert.Contains($"URL=http://127.0.0.1\nAUTH=agent-token-6\nPROTOCOLS=http\nPORT={CentralServer.Port}", product);

            var removed = await InstallAgents("uninstall", 6202, SshTarget.Password, "127.0.0.1", "127.0.0.2");
            Assert.All(new[] { "127.0.0.1", "127.0.0.2" }, ip => Assert.True(Host(removed, ip)["status"]!.GetValue<bool>(), Host(removed, ip).ToJsonString()));
            Assert.False(File.Exists(Unit));
            Assert.Empty(Directory.GetFiles(Path.Combine(windowsHost, "ProgramData", "msiexec")));

            // A second uninstall finds nothing; the error text starts with a space.
            var absent = Host(await InstallAgents("uninstall", 6204, SshTarget.Password, "127.0.0.2"), "127.0.0.2");
            Assert.False(absent["status"]!.GetValue<bool>());
            Assert.Equal(" Agent is not installed", absent["errorLog"]![0]!.ToString());

            // An installer that exits with an error, and then a missing uninstall script, fail the host.
            Served("agentbuild/download/unix/bit_64/discovery", "zenrerix-agent.sh", Encoding.UTF8.GetBytes($"#!/bin/sh\ntouch {Unit}\nexit 1\n"));
            // The installer exits with 1, so the host fails even though it wrote the unit file.
            Assert.False(Host(await InstallAgents("install", 6205, SshTarget.Password, "127.0.0.1"), "127.0.0.1")["status"]!.GetValue<bool>());
            // The failing installer wrote no uninstall script, and the earlier one removed itself,
            // so uninstall fails.
            Assert.False(Host(await InstallAgents("uninstall", 6206, SshTarget.Password, "127.0.0.1"), "127.0.0.1")["status"]!.GetValue<bool>());
            File.Delete(Unit);
        }

        // RemCom runs and the updater's restart run end with the child's result when it fills a pipe.
        [Fact]
        public async Task ProcessRunsEndWhenTheChildFillsAPipe()
        {
            // 100000 bytes is more than a Linux pipe buffer (64 KiB), so a run that never reads
            // the pipe would block.
            string output = "", fill = "head -c 100000 /dev/zero";
            var remote = new DTO.AgentData { MachineName = "127.0.0.1" };
            await Task.Run(() =>
            {
                // The zeros go to stderr, and stdout carries the line "Response : 0".
                Assert.Equal(0, ProcessUtil.StartProcessRemCom("sh", $"-c \"{fill} >&2; echo Response : 0\"", remote));
                // This time the zeros go to stdout, with a 20000 limit passed.
                Assert.Equal(0, ProcessUtil.StartProcessRemCom("sh", $"-c \"{fill}\"", remote, 20000));
                // The ref argument receives the run's output.
                Assert.Equal(0, SysUtility.RunLongProcess("sh", $"-c \"{fill} >&2\"", ref output));
            }).WaitAsync(TimeSpan.FromSeconds(90));
        }

        [Fact]
        public async Task HostWhoseLoginFailsIsReportedUnreachableWithThatCredential()
        {
            var progress = await InstallAgents("install", 6203, "wrong-password", "127.0.0.1");

            var host = Host(progress, "127.0.0.1");
            Assert.False(host["status"]!.GetValue<bool>());
            // The message names the credential that was tried.
            Assert.Equal("Remotehost is not reachable with credential cred-6203", host["errorLog"]![0]!.ToString());
        }

        [Fact]
        public async Task WatchdogTimerTriesToLaunchPollerUIInTheConsoleSession()
        {
            var launch = new TaskCompletionSource<Exception>();
            // The handler sees every first-chance exception in the process, including those from
            // other tests. It therefore keeps only a DllNotFoundException raised while
            // ProcessAsUser.Launch is on the stack.
            EventHandler<FirstChanceExceptionEventArgs> seen = (_, e) =>
            {
                if (e.Exception is DllNotFoundException && Environment.StackTrace.Contains("ProcessAsUser.Launch")) launch.TrySetResult(e.Exception);
            };
            AppDomain.CurrentDomain.FirstChanceException += seen;
            try
            {
                // Waits up to 75 s for the watchdog timer to fire.
                var windowsOnly = await launch.Task.WaitAsync(TimeSpan.FromSeconds(75));
                Assert.Contains("kernel32", windowsOnly.Message);
            }
            finally
            {
                // Unsubscribing in finally keeps the handler from outliving the test, even on
                // timeout.
                AppDomain.CurrentDomain.FirstChanceException -= seen;
            }
        }
    }
}
