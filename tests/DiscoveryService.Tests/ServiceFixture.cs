using DiscoveryService.Configurations;
using DiscoveryService.Operations;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;

namespace DiscoveryService.Tests
{
    /// <summary>
    /// The service as Program.Main starts it (startUp, then the web host with its worker), once for
    /// every test of the collection, against the central-server stand-in: Shared's state is the
    /// process's own. Before it starts, config.ini points at the stand-in and CommandState.txt holds
    /// command 77 in progress; once it has registered, discoveryinfo holds an unsent row.
    /// </summary>
    public sealed class ServiceFixture : IAsyncLifetime
    {
        public const int Port = 18001;
        public const int ResetFactor = 2;
        public CentralServer Central { get; private set; }
        public WebApplication App { get; private set; }
        public HttpClient Http { get; } = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}/") };
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs"));

        public async Task InitializeAsync()
        {
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "bin") + ":" + Path.Combine(Stubs, "Discovery") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Central = new CentralServer();
            string dir = AppContext.BaseDirectory;
            foreach (var file in new[] { "poller.db", "CommandState.txt" }) File.Delete(Path.Combine(dir, file));
            File.WriteAllText(Path.Combine(dir, "config.ini"),
                $"[General]\nserverurl={CentralServer.Url}/api\npollerid=0\nsecure_auth={CentralServer.SecureAuth}\n\n" +
                "[Configuration]\nrefresh_cycle=1\nallow_insecure=1\n\n[Logging]\nlog_level=3\n");
            SharedLogger.SetLoggingPath("DiscoverySvc");
            DiscoveryCommonOperations.WriteCommandState(77, "In Progress", 5, "b4-uuid");

            GlobalSet.Port = Port;
            AppServiceStartUp.startUp();
            App = Program.CreateHostBuilder(new[] { $"--Port={Port}", $"--ResetFactor={ResetFactor}" }).Build();
            await App.StartAsync();

            while (Shared.PollerId == 0) await Task.Delay(100);
            var pending = new DTO.DiscoveredDataToSend { uuid = "b5-uuid", networkId = 6, finalCall = false, ciList = new List<object> { "127.0.0.5" } };
            Shared.dbManager.InsertIntoDiscoveryTable(new DiscoveryInfo { jsondata = JsonConvert.SerializeObject(pending), commandid = 78, networkid = 6, uuid = "b5-uuid", scanpurpose = "scan_new_asset" });
        }

        public async Task DisposeAsync()
        {
            await App.StopAsync();
            Central.Dispose();
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
