/*
 * Wraps one SQLite connection and runs the queries the service needs against three tables:
 * discoveryinfo rows queued for upload, discoverysummary rows that track each scan, and WOLCommand
 * rows. There is also a small TEST table with its own methods. Most methods build a command on the
 * shared connection and pass it to ExecuteNonQuery or ExecuteScalar, which open the connection
 * when needed and close it afterwards; the reader methods open and close around their own read
 * loop. discoveryinfo queries are scoped to Shared.PollerId and UpdateDiscoverySummary targets
 * Shared.ScanId, so both must be set before those calls. The Create methods must run first so the
 * tables exist.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using DiscoveryService;
using Microsoft.Data.Sqlite;
using static System.Net.Mime.MediaTypeNames;

namespace DiscoveryService
{
    /// <summary>
    /// An instance owns a single connection that all its methods share, moving it between open and
    /// closed around each statement.
    /// </summary>
    class DbManager
    {
        private DbConnection _connection;
        /// <summary>
        /// Only builds the SqliteConnection; nothing is opened until the first query runs.
        /// </summary>
        public DbManager(string connectionString)
        {
            _connection = new SqliteConnection(connectionString);
        }
        public DbConnection Connection => _connection;
        public DbConnection GetConnection() => _connection;
        /// <summary>
        /// Returns true when the connection is already open or opens now. Any exception from Open
        /// is swallowed and reported as false. The callers in this class go on to execute either
        /// way, so a failed open shows up as an exception from the command itself.
        /// </summary>
        public bool OpenConnection()
        {
            try
            {
                if (_connection.State != System.Data.ConnectionState.Open)
                {
                    _connection.Open();
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;

            }
        }

        /// <summary>
        /// Closes only when not already closed, so repeated calls do nothing after the first.
        /// </summary>
        public void CloseConnection()
        {
            if (_connection.State != System.Data.ConnectionState.Closed)
            {
                _connection.Close();
            }
        }

        /// <summary>
        /// Creates the TEST table used by InsertIntoTable, UpdateTable and GetJsonData; IF NOT
        /// EXISTS leaves an existing table as it is. Returns true unless ExecuteNonQuery reports
        /// -1; execution errors are not caught and propagate to the caller.
        /// </summary>
        public bool CreateTable()
        {
            using (var cmd = GetSqlCommand())
            {
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS TEST ([Id] INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, [jsondata] NVARCHAR(64) NOT NULL)";
                var retVal = ExecuteNonQuery(cmd);
                Console.WriteLine($"return Value : {retVal}");
                return retVal != -1;
            }
        }

        /// <summary>
        /// Deletes this poller's discoveryinfo rows that are already flagged as sent. With id 0 or
        /// below, every sent row of the poller goes. With id 7, the appended " AND id=7" restricts
        /// the delete to that row, which is removed only if its issent is 1. Errors propagate to
        /// the caller.
        /// </summary>
        internal void DeleteSentDataFromDB(int id)
        {
            using (var cmd = GetSqlCommand())
            {
                cmd.CommandText = $"DELETE FROM DiscoveryInfo  WHERE issent = 1 AND pollerid ={Shared.PollerId}"
               + (id>0 ? " AND id=" +id.ToString() : "");
                Shared.Logger.Debug($"Query : {cmd.CommandText}");
                var retVal = ExecuteNonQuery(cmd);
                Shared.Logger.Debug($"Delete Query Status : {retVal} ");
            }
        }
        /// <summary>
        /// Sets the issent flag of one row matched by both id and Shared.PollerId, so another
        /// poller's row with the same id is untouched. A value of 1 stops
        /// GetPendingDiscoveryInfosToSend from returning the row and lets DeleteSentDataFromDB
        /// remove it; 0 puts it back in the pending set.
        /// </summary>
        internal void UpdateDiscoveryInfo(int id, int isSent)
        {
            using (var cmd = GetSqlCommand())
            {
                cmd.CommandText = $"Update discoveryinfo  set issent = {isSent} where id ={id} and pollerid ={Shared.PollerId}";
                Shared.Logger.Debug($"Query : {cmd.CommandText}");
                var retVal = ExecuteNonQuery(cmd);
                Shared.Logger.Debug($"Update Query Status : {retVal} ");
            }
        }
        /// <summary>
        /// Returns this poller's unsent rows (issent=0), reading columns by position, so the SELECT
        /// list and the mapping below must change together. On any exception the error is logged
        /// and the rows read before it are still returned. An empty list therefore means either
        /// nothing is pending or the first read failed.
        /// </summary>
        internal List<DiscoveryInfo> GetPendingDiscoveryInfosToSend()
        {
            var discoveryInfos = new List<DiscoveryInfo>();
            try
            {
                using (var cmd = GetSqlCommand())
                {
                    cmd.CommandText = $"SELECT id,jsondata ,issent ,discoverytype,commandid ,networkid ,uuid ,addassetincmdb ,scanpurpose  from discoveryinfo d where pollerid ={Shared.PollerId} and issent=0";
                    OpenConnection();
                    using var data = cmd.ExecuteReader();
                    if (data != null)
                    {
                        while (data.Read())
                        {
                            // issent is stored as an integer and converted with Convert.ToBoolean,
                            // so any non-zero value reads as true.
                            discoveryInfos.Add(new DiscoveryInfo
                            {
                                id = data.GetInt32(0),
                                jsondata = data.GetString(1),
                                issent = Convert.ToBoolean(data.GetInt32(2)),
                                discoverytype = data.GetInt32(3),
                                commandid = data.GetInt32(4),
                                networkid = data.GetInt32(5),
                                uuid = data.GetString(6),
                                addassetincmdb = data.GetInt32(7),
                                scanpurpose = data.GetString(8)
                            }
                            );
                        }
                    }
                    CloseConnection();
                }
            }catch (Exception ex)
            {
                Shared.Logger.Error("Error while Getting pending data. ",ex);
            }
            return discoveryInfos;
        }

        /// <summary>
        /// Queues one discovery result. The row is stamped with Shared.PollerId and the current UTC
        /// time, and it starts with issent 0 so GetPendingDiscoveryInfosToSend picks it up.
        /// discoverytype is written as 1 and comment as NULL whatever the passed object holds.
        /// Returns the affected row count; exceptions propagate because there is no catch.
        /// </summary>
        public int InsertIntoDiscoveryTable(DiscoveryInfo discoveryInfo)
        {
            using (var cmd = GetSqlCommand())
            {
                cmd.CommandText = $"INSERT INTO discoveryinfo (jsondata,pollerid,inserttime,issent,comment,discoverytype,commandid,networkid,uuid,addassetincmdb,scanpurpose) VALUES (@JsonData,@PollerId,@InsertTime,@IsSent,@Comment,@DiscoveryType,@CommandId,@NetworkId,@uuid,@AddAssetInCmdb,@ScanPurpose)";
                cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@JsonData", discoveryInfo.jsondata));
                cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@PollerId", Shared.PollerId));
                cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@InsertTime", DateTime.UtcNow));
                cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@IsSent", 0));
                cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@Comment", DBNull.Value));
                cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@DiscoveryType", 1));
                cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@CommandId", discoveryInfo.commandid));
                cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@NetworkId", discoveryInfo.networkid));
                cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@uuid", discoveryInfo.uuid));
                cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@AddAssetInCmdb", discoveryInfo.addassetincmdb));
                cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@ScanPurpose", discoveryInfo.scanpurpose));

                return ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Reads the highest ScanId, which with AUTOINCREMENT belongs to the most recently inserted
        /// summary. On an empty table ExecuteScalar returns null and Convert.ToInt32(null) gives 0.
        /// Errors are logged and also yield 0, so 0 means no scan id is available.
        /// </summary>
        internal int GetLastInsertedScanId()
        {
            var scanId = 0;
            try
            {
                using (var cmd = GetSqlCommand())
                {
                    cmd.CommandText = $"SELECT ScanId  FROM discoverysummary d ORDER BY ScanId  DESC LIMIT 1";
                    OpenConnection();
                    scanId =  Convert.ToInt32( cmd.ExecuteScalar());
                    CloseConnection();
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while getting last inserted Id: ",ex);
            }
            return scanId;
        }



        /// <summary>
        /// Inserts a scan summary whose StartDate is the local time as text in the pattern "ddd,
        /// MMM dd,yyyy hh:mm tt": weekday, month abbreviation, day, year and 12-hour time with
        /// AM/PM. EndDate stays NULL until a final UpdateDiscoverySummary call. The generated
        /// ScanId is not returned; GetLastInsertedScanId reads it. Returns the row count, or 0
        /// after logging an exception.
        /// </summary>
        public int InsertIntoDiscoverySummary(DiscoverySummary discoverySummary)
        {
            try
            {
                using (var cmd = GetSqlCommand())
                {
                    cmd.CommandText = $"INSERT INTO discoverysummary (ScanName ,ScanType,StartDate ,EndDate ,SubmittedBy ,Status ,TotalAssets ,DiscoveredAssets ,NotDiscoveredAssets,\"Type\" ,Comment)" +
                       $"                    VALUES (@ScanName,@ScanType,@StartDate ,@EndDate ,@SubmittedBy ,@Status ,@TotalAssets ,@DiscoveredAssets ,@NotDiscoveredAssets,@Type ,@Comment)";

                    cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@ScanName", discoverySummary.ScanName));
                    cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@ScanType", discoverySummary.ScanType));
                    cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@StartDate", DateTime.Now.ToString("ddd, MMM dd,yyyy hh:mm tt")));
                    cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@EndDate", System.DBNull.Value));
                    cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@SubmittedBy", discoverySummary.SubmittedBy));
                    cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@Status", discoverySummary.Status));
                    cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@TotalAssets", discoverySummary.TotalAssets));
                    cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@DiscoveredAssets", discoverySummary.DiscoveredAssets));
                    cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@NotDiscoveredAssets", discoverySummary.NotDiscoveredAssets));
                    cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@Type", discoverySummary.Type));
                    cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@Comment", DBNull.Value));

                    return ExecuteNonQuery(cmd);
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while Inserting Records into Discovery Summary : Scan name : " + discoverySummary.ScanName + ", ", ex);
            }
            return 0;

        }

        /// <summary>
        /// Looks up a summary by ScanName and returns the first row the reader yields, or null when
        /// nothing matches or an error was logged. The schema does not make ScanName unique, so
        /// with duplicates the result is whichever row SQLite returns first. A NULL EndDate or Type
        /// comes back as an empty string, and the selected Comment column is not mapped.
        /// </summary>
        internal DiscoverySummary GetDiscoverySummary(string scanName)
        {
            List<DiscoverySummary> discoverySummaries = new List<DiscoverySummary>();
            try
            {
                using (var cmd = GetSqlCommand())
                {
                    cmd.CommandText = $"select ScanId ,ScanName ,ScanType,StartDate ,EndDate ,SubmittedBy ,Status ,TotalAssets ,DiscoveredAssets ,NotDiscoveredAssets,\"Type\" ,Comment from discoverysummary d where ScanName=@ScanName";
                    cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@ScanName", scanName));
                    Shared.Logger.Debug($"Query : {cmd.CommandText}");
                    OpenConnection();
                    using var data = cmd.ExecuteReader();
                    if (data != null)
                    {
                        while (data.Read())
                        {
                            discoverySummaries.Add(new DiscoverySummary
                            {
                                ScanId = data.GetInt32(0),
                                ScanName = data.GetString(1),
                                ScanType = data.GetString(2),
                                StartDate = data.GetString(3),
                                EndDate =  data.IsDBNull(4)? "":data.GetString(4),
                                SubmittedBy =data.GetString(5),
                                Status =data.GetString(6),
                                TotalAssets =data.GetInt32(7),
                                DiscoveredAssets =data.GetInt32(8),
                                NotDiscoveredAssets= data.GetInt32(9),
                                Type =data.IsDBNull(10)?"" : data.GetString(10)
                            });
                        }
                    }
                    CloseConnection();
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while getting Discovery Summary. ", ex);
            }
            return discoverySummaries.FirstOrDefault();
        }
        /// <summary>
        /// Rewrites the counters and status of the scan identified by Shared.ScanId; the ScanId on
        /// the passed object is ignored. Parameters are bound by name, so the order in which they
        /// are added does not matter. Returns the row count, 0 when no row has that ScanId, or -1
        /// after logging an exception.
        /// </summary>
        public int UpdateDiscoverySummary(DiscoverySummary discovery, bool isFinalCall)
        {
            try
            {
                using (var cmd = GetSqlCommand())
                {
                    cmd.CommandText = $"UPDATE discoverysummary  SET EndDate=@EndDate , TotalAssets = @TotalAssets,DiscoveredAssets = @DiscoveredAssets ,NotDiscoveredAssets =@NotDiscoveredAssets,Status=@Status WHERE ScanId=@ScanId";
                    cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@ScanId", Shared.ScanId));
                    cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@TotalAssets", discovery.TotalAssets));
                    cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@DiscoveredAssets", discovery.DiscoveredAssets));
                    cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@Status", discovery.Status));
                    // A final call stamps EndDate in the StartDate text format and derives
                    // NotDiscoveredAssets, also writing it back into the passed object. For
                    // example, TotalAssets 10 and DiscoveredAssets 7 give 3, while 5 and 8 would
                    // give -3 and are clamped to 0. A non-final call keeps EndDate NULL and stores
                    // NotDiscoveredAssets as the caller set it.
                    if (isFinalCall) {
                        cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@EndDate", DateTime.Now.ToString("ddd, MMM dd,yyyy hh:mm tt")));
                        discovery.NotDiscoveredAssets = discovery.TotalAssets - discovery.DiscoveredAssets;
                        if (discovery.NotDiscoveredAssets < 0)
                            discovery.NotDiscoveredAssets = 0;
                    }
                    else
                        cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@EndDate", DBNull.Value));
                    // Added after the branch so it picks up the value the final-call path may have
                    // just recomputed.
                    cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@NotDiscoveredAssets", discovery.NotDiscoveredAssets));
                    return ExecuteNonQuery(cmd);
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while Updating Discovery Summary : Scan name : " + discovery.ScanName + ", ", ex);
            }
            return -1;
        }

        /// <summary>
        /// Inserts into TEST with an Id chosen by the caller; an Id that already exists violates
        /// the primary key, and the exception propagates.
        /// </summary>
        public bool InsertIntoTable(int id, string json)
        {
            using (var cmd = GetSqlCommand())
            {
                cmd.CommandText = "INSERT INTO TEST VALUES (@Id,@JsonData)";
                var jsonParameter = cmd.CreateParameter();
                jsonParameter.ParameterName = "@JsonData";
                jsonParameter.Value = json;
                var idParameter = cmd.CreateParameter();
                idParameter.ParameterName = "@Id";
                idParameter.Value = id;
                cmd.Parameters.Add(idParameter);
                cmd.Parameters.Add(jsonParameter);
                var retVal = ExecuteNonQuery(cmd);
                return retVal != -1;
            }
        }

        /// <summary>
        /// Replaces the JSON of row Id. When no row has that Id nothing changes, but the method
        /// still returns true because only -1 counts as failure.
        /// </summary>
        public bool UpdateTable(int id, string json)
        {
            using (var cmd = GetSqlCommand())
            {
                cmd.CommandText = $"Update TEST SET JsonData=@JsonData WHERE Id={id}";
                var jsonParameter = cmd.CreateParameter();
                jsonParameter.ParameterName = "@JsonData";
                jsonParameter.Value = json;
                cmd.Parameters.Add(jsonParameter);
                var retVal = ExecuteNonQuery(cmd);
                return retVal != -1;
            }
        }

        /// <summary>
        /// Convert.ToString turns the null that ExecuteScalar gives for a missing row into an empty
        /// string, so a missing row and an empty value both come back as "".
        /// </summary>
        public string GetJsonData(int id)
        {
            using (var cmd = GetSqlCommand())
            {
                cmd.CommandText = $"SELECT Jsondata From TEST WHERE Id={id}";
                var json = Convert.ToString(ExecuteScalar(cmd));
                return json;
            }
        }

        /// <summary>
        /// Creates a command bound to the shared connection; callers dispose the command with
        /// using, while the connection itself stays.
        /// </summary>
        DbCommand GetSqlCommand()
        {
            return _connection.CreateCommand();
        }

        /// <summary>
        /// Handles a single statement: opens the connection if needed, runs the statement, closes
        /// the connection again and returns the number of rows affected.
        /// </summary>
        int ExecuteNonQuery(DbCommand dbCommand)
        {
            OpenConnection();
            int retVal = dbCommand.ExecuteNonQuery();
            CloseConnection();
            return retVal;
        }

        /// <summary>
        /// Same open, run and close pattern; returns the first column of the first row, or null
        /// when there is no row.
        /// </summary>
        object ExecuteScalar(DbCommand dbCommand)
        {
            OpenConnection();
            object retVal = dbCommand.ExecuteScalar();
            CloseConnection();
            return retVal;
        }

        DbDataReader ExecuteReader(DbCommand dbCommand)
        {
            try
            {
                OpenConnection();
                return dbCommand.ExecuteReader();
            }
            finally
            {
                CloseConnection();
            }
        }

        /// <summary>
        /// Streams rows lazily through selector: nothing runs until enumeration starts, and the
        /// reader is disposed when enumeration ends or the enumerator is disposed. It never calls
        /// OpenConnection, so the caller must open the connection and keep it open until
        /// enumeration finishes.
        /// </summary>
        public IEnumerable<S> GetData<S>(DbCommand cmd, Func<IDataRecord, S> selector)
        {
            using (DbDataReader r = cmd.ExecuteReader())
                while (r.Read())
                    yield return selector(r);
        }

        /// <summary>
        /// UNIQUE(cmdid) ON CONFLICT IGNORE makes a second insert with an existing cmdid skip
        /// silently, so InsertWolDetail then returns 0 instead of throwing.
        /// </summary>
        public bool CreateWolTable()
        {
            using (var cmd = GetSqlCommand())
            {
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS WOLCommand ([id] INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, [cmdid] INTEGER NOT NULL, [ipAddress] TEXT, [macAddress] TEXT, [broadcastAddress] TEXT, [subnetMask] TEXT, [wolport] INTEGER, [status] INTEGER DEFAULT 0, UNIQUE ([cmdid] ASC) ON CONFLICT IGNORE) ;";
                var retVal = ExecuteNonQuery(cmd);
                Console.WriteLine($"return Value : {retVal}");
                return retVal != -1;
            }
        }

        /// <summary>
        /// Both schema methods use IF NOT EXISTS, so they run at every start and leave an existing
        /// table unchanged. A column added here therefore does not reach databases created earlier.
        /// </summary>
        public bool CreateTable_discoverysummary()
        {
            using (var cmd = GetSqlCommand())
            {
                cmd.CommandText = $"CREATE TABLE IF NOT EXISTS  [discoverysummary]([ScanId] INTEGER PRIMARY KEY AUTOINCREMENT DEFAULT 0, [ScanName] TEXT, [ScanType] TEXT, [StartDate] TEXT, [EndDate] TEXT, [SubmittedBy] TEXT, [Status] TEXT, [TotalAssets] INTEGER DEFAULT 0, [DiscoveredAssets] INTEGER DEFAULT 0, [NotDiscoveredAssets] INTEGER DEFAULT 0, \"Type\" TEXT, [Comment] TEXT);";
                               var retVal = ExecuteNonQuery(cmd);
                Console.WriteLine($"return Value : {retVal}");
                return retVal != -1;
            }
        }
        /// <summary>
        /// issent is the pending/sent flag, and every query on this table in this class filters by
        /// or sets pollerid.
        /// </summary>
        public bool CreateTable_discoveryinfo()
        {
            using (var cmd = GetSqlCommand())
            {
                cmd.CommandText = $"CREATE TABLE IF NOT EXISTS  [discoveryinfo]([id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL DEFAULT 0, [jsondata] TEXT, [pollerid] INTEGER, [inserttime] TEXT, [issent] INTEGER, [comment] TEXT, [discoverytype] INTEGER, [commandid] INTEGER, [networkid] INTEGER, [uuid] TEXT, [addassetincmdb] INTEGER, [scanpurpose] INTEGER);";
                var retVal = ExecuteNonQuery(cmd);
                Console.WriteLine($"return Value : {retVal}");
                return retVal != -1;
            }
        }

        /// <summary>
        /// Stores a received WOL request, with historyID saved as cmdid and the status set to
        /// RECEIVED. Null strings are stored as empty text so GetWolDetail can read them back with
        /// GetString. Returns 1 on insert, and 0 when the cmdid already exists or after logging an
        /// exception.
        /// </summary>
        public int InsertWolDetail(DTO.WOLDetail woldetail)
        {
            try
            {
                using (var cmd = GetSqlCommand())
                {
                    cmd.CommandText = $"INSERT INTO WOLCommand (cmdid ,ipAddress, macAddress, broadcastAddress, subnetMask, wolport, status) " +
                        $"VALUES (@CmdId,@IpAddress,@MacAddress,@BroadcastAddress," +
                        $"@SubnetMask, @WolPort , @Status)";
                    cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@CmdId", woldetail.historyID));
                    cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@IpAddress", woldetail.ipAddress ?? ""));
                    cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@MacAddress", woldetail.macAddress ?? ""));
                    cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@BroadcastAddress", woldetail.broadcastAddress ?? ""));
                    cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@SubnetMask", woldetail.subnetMask ?? ""));
                    cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@WolPort", woldetail.wolport));
                    cmd.Parameters.Add(DBExtension.GetParameter(cmd, "@Status", (int)Operations.WOLCommandStatus.RECEIVED));

                    return ExecuteNonQuery(cmd);
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error($"Error while Inserting Records into WOL Command ID : {woldetail.historyID}, ", ex);
            }
            return 0;
        }

        /// <summary>
        /// Because cmdid is unique, at most one row changes: the result is 1, or 0 when the cmdid
        /// is unknown or an exception was logged.
        /// </summary>
        public int UpdateWolDetail(int cmdid, int status)
        {
            try
            {
                using (var cmd = GetSqlCommand())
                {
                    cmd.CommandText = $"Update WOLCommand set status = {status} where  cmdid = {cmdid};";
                    return ExecuteNonQuery(cmd);
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error($"Error while Updating Records into WOL Command ID : {cmdid} status : {status.ToString()}.", ex);
            }
            return 0;
        }
        /// <summary>
        /// Returns all WOL rows. SELECT * is read by position, which follows the column order in
        /// CreateWolTable: id, cmdid, ipAddress, macAddress, broadcastAddress, subnetMask, wolport,
        /// status. cmdid maps back to historyID and status is cast to the enum. On an error it logs
        /// and returns the rows read so far.
        /// </summary>
        public List<DTO.WOLDetail> GetWolDetail()
        {
            List<DTO.WOLDetail> woldata = new List<DTO.WOLDetail>();
            try
            {
                using (var cmd = GetSqlCommand())
                {
                    cmd.CommandText = $"select * from WOLCommand;";
                    Shared.Logger.Debug($"Query : {cmd.CommandText}");
                    OpenConnection();
                    using var data = cmd.ExecuteReader();
                    if (data != null)
                    {
                        while (data.Read())
                        {
                            woldata.Add(new DTO.WOLDetail
                            {
                                ID = data.GetInt32(0),
                                historyID = data.GetInt32(1),
                                ipAddress = data.GetString(2),
                                macAddress = data.GetString(3),
                                broadcastAddress = data.GetString(4),
                                subnetMask = data.GetString(5),
                                wolport = data.GetInt32(6),
                                status = (Operations.WOLCommandStatus)data.GetInt32(7)
                            });
                        }
                    }
                    CloseConnection();
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while getting WOL Command Summary. ", ex);
            }
            return woldata;
        }

        /// <summary>
        /// Returns 1 when a row with this cmdid existed and was removed, and 0 when none existed or
        /// after a logged exception.
        /// </summary>
        public int DeleteWolDetail(int cmdid)
        {
            try
            {
                using (var cmd = GetSqlCommand())
                {
                    cmd.CommandText = $"delete from WOLCommand where  cmdid = {cmdid};";
                    return ExecuteNonQuery(cmd);
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error($"Error while Deleting Records into WOL Command ID : {cmdid}.", ex);
            }
            return 0; 
        }
    }
}
