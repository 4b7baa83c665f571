/*
 * Checks the service's startup inside the shared collection fixture. The HTTP host must answer its
 * ping routes, the SQLite tables must exist, and the UDP probe must be answered only for the exact
 * probe text. The same collection also holds a test of PollerConfiguration on a fresh INI file and
 * a timing test of Utils.PowerShell.RunScript.
 */
using DiscoveryService.DTO;
using Microsoft.Data.Sqlite;
using System.Net.Sockets;
using System.Text;

namespace DiscoveryService.Tests
{
    [Collection("service")]
    public class StartTests
    {
        private readonly ServiceFixture _service;

        public StartTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public async Task HostAnswersOnItsPortAndCreatesTheTables()
        {
            Assert.Equal("Poller Api is working!", await _service.Http.GetStringAsync("api/Public/ping"));
            Assert.Equal("Api is working!", await _service.Http.GetStringAsync("api/OAuth"));

            var tables = new List<string>();
            // Polls up to 50 times, 100 ms apart (about 5 seconds), because the tables can appear
            // after the host already answers HTTP. The loop stops as soon as all three are found.
            for (int i = 0; i < 50 && tables.Count < 3; i++)
            {
                await Task.Delay(100);
                using var connection = new SqliteConnection(Shared.ConnectionString);
                connection.Open();
                using var command = new SqliteCommand("select name from sqlite_master where type = 'table' and name in ('discoveryinfo', 'discoverysummary', 'WOLCommand')", connection);
                using var reader = command.ExecuteReader();
                // Cleared on each pass, so the count reflects only the latest query.
                tables.Clear();
                while (reader.Read()) tables.Add(reader.GetString(0));
            }
            // Ordinal comparison puts the uppercase "WOLCommand" before the lowercase names.
            Assert.Equal(new[] { "WOLCommand", "discoveryinfo", "discoverysummary" }, tables.OrderBy(t => t, StringComparer.Ordinal));
        }

        [Fact]
        public async Task UdpProbeIsAnsweredWithThePortAndOtherTextIsNot()
        {
            using var udp = new UdpClient(0, AddressFamily.InterNetwork);
            udp.Connect("127.0.0.1", ServiceFixture.Port);

            await udp.SendAsync(Encoding.UTF8.GetBytes("ZENRERIX_WINDOWS_POLLER?"));
            var answer = await udp.ReceiveAsync(new CancellationTokenSource(5000).Token);
            Assert.Equal($"ZENRERIX_WINDOWS_POLLER_HERE:{ServiceFixture.Port}", Encoding.UTF8.GetString(answer.Buffer));

            // A trailing newline makes this a different message, and no reply may arrive within
            // one second.
            await udp.SendAsync(Encoding.UTF8.GetBytes("ZENRERIX_WINDOWS_POLLER?\n"));
            await Assert.ThrowsAnyAsync<OperationCanceledException>(async () => await udp.ReceiveAsync(new CancellationTokenSource(1000).Token));
        }
    }

    [Collection("service")]
    public class PollerConfigurationTests
    {
        [Fact]
        public void ValueSetIsReadBackAndMissingKeysGiveTheirDefaults()
        {
            string path = Path.Combine(Path.GetTempPath(), $"poller-{Guid.NewGuid()}.ini");
            // Only serverurl is written; refresh_cycle and allow_insecure are missing from the
            // file.
            File.WriteAllText(path, "[General]\nserverurl=http://127.0.0.1:1/api\n");
            var config = new PollerConfiguration();
            config.InitFromINI(path);

            // Missing keys give their defaults: 0 for refresh_cycle and 1 for allow_insecure.
            Assert.Equal(0, config.RefreshCycle);
            Assert.Equal(1, config.AllowInsecure);
            // WritetoINI returns 1 here. The new value shows up only after Refresh rereads the
            // file.
            Assert.Equal(1, config.WritetoINI("Configuration", "refresh_cycle", "7"));
            config.Refresh();
            Assert.Equal(7, config.RefreshCycle);
            Assert.Equal("http://127.0.0.1:1/api", config.ServerURL);
            // allow_insecure=1 ends up in the file even though the test never wrote it.
            Assert.Contains("allow_insecure=1", File.ReadAllText(path));
            File.Delete(path);
        }
    }

    [Collection("service")]
    public class PowerShellTests
    {
        [Fact]
        public void TimedRunEndsWhenTheScriptFailsAndItsTimerLeavesTheNextRunAlone()
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // A throwing script yields an empty string and returns well inside its 60-second limit
            // (the check allows under 30 s).
            Assert.Equal("", Utils.PowerShell.RunScript("throw 'failed'", 60));
            Assert.True(watch.Elapsed.TotalSeconds < 30);

            // A quick run under a 2-second limit, followed by a 3-second sleep under a 10-second
            // limit. The second run still returns "2", so the first run's timer does not cut it
            // short.
            Assert.Equal("1", Utils.PowerShell.RunScript("1", 2).Trim());
            Assert.Equal("2", Utils.PowerShell.RunScript("Start-Sleep 3; 2", 10).Trim());
        }
    }
}
