using DiscoveryService.Configurations;
using Microsoft.AspNetCore.Builder;

namespace DiscoveryService.Tests
{
    /// <summary>
    /// The service as Program.Main starts it (startUp, then the web host), once for every test
    /// of the collection: Shared's state is the process's own.
    /// </summary>
    public sealed class ServiceFixture : IAsyncLifetime
    {
        public const int Port = 18001;
        public WebApplication App { get; private set; }
        public HttpClient Http { get; } = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}/") };

        public async Task InitializeAsync()
        {
            GlobalSet.Port = Port;
            AppServiceStartUp.startUp();
            App = Program.CreateHostBuilder(new[] { $"--Port={Port}" }).Build();
            await App.StartAsync();
        }

        public async Task DisposeAsync()
        {
            await App.StopAsync();
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
