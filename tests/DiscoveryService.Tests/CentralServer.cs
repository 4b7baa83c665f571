/*
 * Runs the stub central server as a child dotnet process with its own temporary data folder, and
 * gives tests its control endpoints under /_stub. Through them a test queues commands, pushes
 * websocket messages, makes the next requests to a path fail, and reads the record of requests the
 * service sent. The constructor blocks until the stub answers. WaitFor polls the record until a
 * request matches or time runs out, and Dispose kills the whole process tree.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace DiscoveryService.Tests
{
    /// <summary>
    /// The central-server stand-in (stubs/CentralServer) in a process of its own, with a fresh
    /// data folder, and what a tester does with it: queue, push, fail, read the record.
    /// </summary>
    public sealed class CentralServer : IDisposable
    {
        public const int Port = 18090;
        /// <summary>
        /// Passed to the stub on its command line; tests expect the service's token request to
        /// carry it in a Basic Authorization header.
        /// </summary>
        public const string SecureAuth = "cG9sbGVyOmxvY2Fsc2VjcmV0";
        public static readonly string Url = $"http://127.0.0.1:{Port}";
        public string DataDir { get; } = Path.Combine(Path.GetTempPath(), $"central-{Guid.NewGuid():N}");
        private readonly Process _process;
        private readonly HttpClient _http = new HttpClient { BaseAddress = new Uri(Url) };

        public CentralServer()
        {
            // Finds the build configuration from the output folder. For a BaseDirectory of
            // .../bin/Debug/net10.0/, trimming the slash and taking the parent gives
            // .../bin/Debug, whose name Debug selects the stub's matching build.
            string configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));
            string dll = Path.Combine(ServiceFixture.Stubs, "CentralServer", "bin", configuration, "net10.0", "CentralServer.dll");
            _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url} SecureAuth={SecureAuth} DataDir={DataDir} RefreshCycle=1")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // Redirected output is read and dropped so the child does not block on a full pipe.
            _process.OutputDataReceived += (_, _) => { };
            _process.ErrorDataReceived += (_, _) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // Up to 100 tries, 200 ms apart. A refused connection surfaces from Wait as an
            // AggregateException.
            for (int i = 0; i < 100; i++)
            {
                try { _http.GetStringAsync("/_stub/commands").Wait(); return; }
                catch (AggregateException) { Thread.Sleep(200); }
            }
            throw new InvalidOperationException("The central-server stand-in did not start.");
        }

        public async Task<JsonObject> Queue(object command)
        {
            var response = await _http.PostAsJsonAsync("/_stub/commands", command);
            var answer = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
            // The stub's answer holds a queued array; its first entry carries the command id.
            return answer["queued"]![0]!.AsObject();
        }

        public Task Push(string body) => _http.PostAsync("/_stub/push", new StringContent(body));

        public Task Fail(string path, int status, int count = 1, object headers = null) =>
            _http.PostAsJsonAsync("/_stub/fail", new { path, status, count, headers });

        public async Task<List<JsonObject>> Requests(string path = null)
        {
            var all = JsonNode.Parse(await _http.GetStringAsync("/_stub/requests" + (path == null ? "" : $"?path={Uri.EscapeDataString(path)}")))!.AsArray();
            return all.Select(r => r!.AsObject()).ToList();
        }

        /// <summary>
        /// Waits until the record holds a request that the predicate accepts, and returns it.
        /// </summary>
        public async Task<JsonObject> WaitFor(string path, Func<JsonObject, bool> accept = null, int seconds = 60)
        {
            // Checks first, then waits 250 ms, until the time limit in seconds runs out.
            for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < seconds; await Task.Delay(250))
            {
                var found = (await Requests(path)).FirstOrDefault(r => accept == null || accept(r));
                if (found != null) return found;
            }
            throw new TimeoutException($"No request to {path} reached the stand-in in {seconds} s.");
        }

        public static JsonNode Body(JsonObject request) => JsonNode.Parse(request["body"]!.ToString());

        public void Dispose()
        {
            _process.Kill(true);
            _process.WaitForExit();
        }
    }
}
