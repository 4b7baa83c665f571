/*
 * Tests PollerUI's DbManager against a temporary SQLite file that a second connection, owned by
 * the test, creates and fills with the service's table and insert SQL. Both sides must therefore
 * agree on schema and values. xUnit makes a new instance for each test, so each test gets its own
 * database, seeded with one completed and one in-progress scan. Reads go through DbManager, while
 * what the service would see is checked through the raw connection. Dispose closes that
 * connection, clears the pools and deletes the file.
 */
using Microsoft.Data.Sqlite;
using PollerUI.Data;
using PollerUI.DTO;
using System;
using System.Data;
using System.IO;
using Xunit;

namespace PollerUI.Tests
{
    /// <summary>
    /// The tables, rows and the stop check are written with the SQL of 001_DiscoveryService
    /// (DbManager.cs and DiscoveryCommonOperations.UpdateScanSummary), and read or changed through
    /// PollerUI's own DbManager.
    /// </summary>
    public class DbManagerTests : IDisposable
    {
        private const string CreateDiscoverySummary = "CREATE TABLE IF NOT EXISTS  [discoverysummary]([ScanId] INTEGER PRIMARY KEY AUTOINCREMENT DEFAULT 0, [ScanName] TEXT, [ScanType] TEXT, [StartDate] TEXT, [EndDate] TEXT, [SubmittedBy] TEXT, [Status] TEXT, [TotalAssets] INTEGER DEFAULT 0, [DiscoveredAssets] INTEGER DEFAULT 0, [NotDiscoveredAssets] INTEGER DEFAULT 0, \"Type\" TEXT, [Comment] TEXT);";
        /// <summary>
        /// UNIQUE(cmdid) ON CONFLICT IGNORE silently drops a second insert with the same cmdid
        /// instead of failing.
        /// </summary>
        private const string CreateWolCommand = "CREATE TABLE IF NOT EXISTS WOLCommand ([id] INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, [cmdid] INTEGER NOT NULL, [ipAddress] TEXT, [macAddress] TEXT, [broadcastAddress] TEXT, [subnetMask] TEXT, [wolport] INTEGER, [status] INTEGER DEFAULT 0, UNIQUE ([cmdid] ASC) ON CONFLICT IGNORE) ;";
        private const string InsertDiscoverySummary = "INSERT INTO discoverysummary (ScanName ,ScanType,StartDate ,EndDate ,SubmittedBy ,Status ,TotalAssets ,DiscoveredAssets ,NotDiscoveredAssets,\"Type\" ,Comment)                    VALUES (@ScanName,@ScanType,@StartDate ,@EndDate ,@SubmittedBy ,@Status ,@TotalAssets ,@DiscoveredAssets ,@NotDiscoveredAssets,@Type ,@Comment)";
        private const string InsertWolCommand = "INSERT INTO WOLCommand (cmdid ,ipAddress, macAddress, broadcastAddress, subnetMask, wolport, status) VALUES (@CmdId,@IpAddress,@MacAddress,@BroadcastAddress,@SubnetMask, @WolPort , @Status)";
        private const string CreateDiscoveryInfo = "CREATE TABLE IF NOT EXISTS  [discoveryinfo]([id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL DEFAULT 0, [jsondata] TEXT, [pollerid] INTEGER, [inserttime] TEXT, [issent] INTEGER, [comment] TEXT, [discoverytype] INTEGER, [commandid] INTEGER, [networkid] INTEGER, [uuid] TEXT, [addassetincmdb] INTEGER, [scanpurpose] INTEGER);";
        private const string SelectScanByName = "select ScanId ,ScanName ,ScanType,StartDate ,EndDate ,SubmittedBy ,Status ,TotalAssets ,DiscoveredAssets ,NotDiscoveredAssets,\"Type\" ,Comment from discoverysummary d where ScanName=@ScanName";

        /// <summary>
        /// A GUID in the file name keeps each test's database apart.
        /// </summary>
        private readonly string dbPath = Path.Combine(Path.GetTempPath(), "pollerui-" + Guid.NewGuid() + ".db");
        /// <summary>
        /// The raw connection stays open for the instance's lifetime and plays the service's side.
        /// </summary>
        private readonly SqliteConnection service;
        private readonly DbManager dbManager;

        public DbManagerTests()
        {
            service = new SqliteConnection("Data Source=" + dbPath);
            service.Open();
            Execute(CreateDiscoverySummary);
            Execute(CreateWolCommand);
            Execute(CreateDiscoveryInfo);
            InsertScan("Scan A", "Completed");
            InsertScan("Scan B", "In Progress");
            // DbManager is created after seeding and uses the same connection string, so it reads
            // rows that already exist.
            dbManager = new DbManager("Data Source=" + dbPath);
        }

        public void Dispose()
        {
            service.Dispose();
            // Pooled connections could otherwise still hold the file open when File.Delete runs.
            SqliteConnection.ClearAllPools();
            File.Delete(dbPath);
        }

        [Fact]
        public void ScansNewestFirstAndWolCommandsWithStatus()
        {
            Execute(InsertWolCommand, ("@CmdId", 42), ("@IpAddress", "127.0.0.2"), ("@MacAddress", "00:11:22:33:44:55"),
                ("@BroadcastAddress", "127.255.255.255"), ("@SubnetMask", "255.0.0.0"), ("@WolPort", 9), ("@Status", 1));
            // The row is inserted with status 1 and then updated to 5, which DbManager must read
            // back as WOLCommandStatus.SUCCESS.
            Execute("Update WOLCommand set status = 5 where  cmdid = 42;");

            // Each read closes the shared connection again; the window needs no CloseConnection between them.
            var scans = dbManager.GetDiscoverySummary();
            Assert.Equal(ConnectionState.Closed, dbManager.Connection.State);
            // discoveryinfo has no rows, so there is nothing pending.
            Assert.Empty(dbManager.GetPendingDiscoveryInfosToSend());
            Assert.Equal(ConnectionState.Closed, dbManager.Connection.State);
            var wol = dbManager.GetWolDetail();
            Assert.Equal(ConnectionState.Closed, dbManager.Connection.State);

            // Scan B, inserted second, comes first.
            Assert.Equal(new[] { "Scan B", "Scan A" }, scans.ConvertAll(s => s.ScanName));
            Assert.Equal(new[] { "In Progress", "Completed" }, scans.ConvertAll(s => s.Status));
            // EndDate was inserted as DBNull and is read back as an empty string.
            Assert.Equal("", scans[0].EndDate);
            var command = Assert.Single(wol);
            // historyID carries the cmdid (42), not the row id.
            Assert.Equal(42, command.historyID);
            Assert.Equal("00:11:22:33:44:55", command.macAddress);
            Assert.Equal(WOLCommandStatus.SUCCESS, command.status);
        }

        [Fact]
        public void StoppingIsSeenByTheServiceStopCheck()
        {
            var running = dbManager.GetDiscoverySummary().Find(s => s.ScanName == "Scan B");
            // Calling CloseConnection here is allowed even though the read above has already
            // closed the connection.
            dbManager.CloseConnection();

            running.Status = "Stopping";
            dbManager.UpdateDiscoverySummary(running);

            // Read back with the service's own query through the raw connection. Only Scan B
            // changed; Scan A stays "Completed".
            Assert.Equal("Stopping", ServiceStatus("Scan B"));
            Assert.Equal("Completed", ServiceStatus("Scan A"));
        }

        private void InsertScan(string name, string status)
        {
            // StartDate uses a 12-hour clock with an AM/PM marker. EndDate and Comment are SQL
            // NULL.
            Execute(InsertDiscoverySummary, ("@ScanName", name), ("@ScanType", "Network"),
                ("@StartDate", DateTime.Now.ToString("ddd, MMM dd,yyyy hh:mm tt")), ("@EndDate", DBNull.Value),
                ("@SubmittedBy", "admin"), ("@Status", status), ("@TotalAssets", 10), ("@DiscoveredAssets", 0),
                ("@NotDiscoveredAssets", 0), ("@Type", "ip_range"), ("@Comment", DBNull.Value));
        }

        private string ServiceStatus(string scanName)
        {
            using (var cmd = service.CreateCommand())
            {
                cmd.CommandText = SelectScanByName;
                cmd.Parameters.AddWithValue("@ScanName", scanName);
                using (var data = cmd.ExecuteReader())
                {
                    // The result of Read is not checked. Ordinal 6 is Status in SelectScanByName's
                    // column list.
                    data.Read();
                    return data.GetString(6);
                }
            }
        }

        /// <summary>
        /// Binds each parameter by name; pass DBNull.Value to store SQL NULL.
        /// </summary>
        private void Execute(string sql, params (string Name, object Value)[] parameters)
        {
            using (var cmd = service.CreateCommand())
            {
                cmd.CommandText = sql;
                foreach (var parameter in parameters)
                    cmd.Parameters.AddWithValue(parameter.Name, parameter.Value);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
