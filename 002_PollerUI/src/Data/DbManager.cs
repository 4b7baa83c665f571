/*
 * Gives the poller typed access to its local SQLite database through one shared connection. Each
 * query method creates a command on that connection, opens it if needed, runs the statement and
 * closes it again, so the connection is open only during a call. Rows in discoveryinfo are scoped
 * to Shared.PollerId. They are inserted with issent 0, read back as pending, marked via
 * UpdateDiscoveryInfo, and removed by DeleteSentDataFromDB once issent is 1. The three
 * List-returning readers and UpdateDiscoverySummary catch and log exceptions, while the other
 * writers and GetJsonData let them reach the caller.
 */
using PollerUI.Business;
using PollerUI.DTO;
using PollerUI.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace PollerUI.Data
{

    internal class DbManager
    {

        /// <summary>
        /// Created once per manager and reused by every command; it starts closed.
        /// </summary>
        private DbConnection _connection = null;

        public DbManager(string connectionString)
        {
            _connection = new SqliteConnection(connectionString);
        }

        /// <summary>
        /// Connection and GetConnection return the same shared instance, so closing or disposing it
        /// from outside affects every later call here.
        /// </summary>
        public DbConnection Connection
        {
            get
            {
                return _connection;
            }
        }

        public DbConnection GetConnection()
        {
            return _connection;
        }

        /// <summary>
        /// Returns true when the connection is already open or opens now, and false when Open
        /// throws, discarding the exception. Callers in this class ignore the result, so a failed
        /// open surfaces as an exception when the command executes.
        /// </summary>
        public bool OpenConnection()
        {
            try
            {
                if (_connection.State != ConnectionState.Open)
                {
                    _connection.Open();
                }
                return true;
            }
            catch (Exception)
            {

                return false;
            }
        }

        /// <summary>
        /// Closes whenever the state is anything but Closed, including Broken; after the first
        /// call, repeated calls do nothing.
        /// </summary>
        public void CloseConnection()
        {
            if (_connection.State != ConnectionState.Closed)
            {
                _connection.Close();
            }
        }


        /// <summary>
        /// Creates the TEST table used by InsertIntoTable, UpdateTable and GetJsonData, and IF NOT
        /// EXISTS makes repeat calls no-ops. Success means any result other than -1, while an
        /// SQLite error throws instead of returning false.
        /// </summary>
        public bool CreateTable()
        {
            using (DbCommand dbCommand = GetSqlCommand())
            {
                dbCommand.CommandText = "CREATE TABLE IF NOT EXISTS TEST ([Id] INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, [jsondata] NVARCHAR(64) NOT NULL)";
                int retval = ExecuteNonQuery(dbCommand);
                Console.WriteLine($"return Value : {retval}");
                return retval != -1;
            }

        }

        internal void DeleteSentDataFromDB(int id)
        {
            using (DbCommand dbCommand = GetSqlCommand())
            {
                // The id filter is appended only for a positive id. With id 0, every sent row of
                // this poller is deleted; with id 12, row 12 is deleted only if it is sent and
                // belongs to this poller.
                dbCommand.CommandText = "DELETE FROM DiscoveryInfo  WHERE issent = 1 AND pollerid =@PollerId" + ((id > 0) ? " AND id=@Id" : "");
                dbCommand.Parameters.Add(dbCommand.GetParameter("@PollerId", Shared.PollerId));
                if (id > 0)
                    dbCommand.Parameters.Add(dbCommand.GetParameter("@Id", id));
                Shared.Logger.Debug("Query : " + dbCommand.CommandText);
                int retval = ExecuteNonQuery(dbCommand);
                Shared.Logger.Debug($"Delete Query Status : {retval} ");
            }
        }

        internal void UpdateDiscoveryInfo(int id, int isSent)
        {
            using (DbCommand dbCommand = GetSqlCommand())
            {
                // Setting isSent to 1 hides the row from GetPendingDiscoveryInfosToSend and makes
                // DeleteSentDataFromDB eligible to remove it. Because of the poller filter, an id
                // owned by another poller is left unchanged and 0 rows are affected.
                dbCommand.CommandText = "Update discoveryinfo  set issent = @IsSent where id =@Id and pollerid =@PollerId";
                dbCommand.Parameters.Add(dbCommand.GetParameter("@IsSent", isSent));
                dbCommand.Parameters.Add(dbCommand.GetParameter("@Id", id));
                dbCommand.Parameters.Add(dbCommand.GetParameter("@PollerId", Shared.PollerId));
                Shared.Logger.Debug("Query : " + dbCommand.CommandText);
                int retval = ExecuteNonQuery(dbCommand);
                Shared.Logger.Debug($"Update Query Status : {retval} ");
            }
        }

        internal List<DiscoverySummary> GetDiscoverySummary()
        {
            List<DiscoverySummary> discoveryList = new List<DiscoverySummary>();
            try
            {
                using (DbCommand dbCommand = GetSqlCommand())
                {
                    // The reader ordinals below follow this select list: ScanId is 0, Status is 6
                    // and Type is 10.
                    dbCommand.CommandText = "select ScanId ,ScanName ,ScanType,StartDate ,EndDate ,SubmittedBy ,Status ,TotalAssets ,DiscoveredAssets ,NotDiscoveredAssets,\"Type\" ,Comment from discoverysummary d order by d.scanid desc";
                    Shared.Logger.Debug("Query : " + dbCommand.CommandText);
                    // Opened here because the reader is executed directly on the command, not
                    // through ExecuteNonQuery, which opens the connection on its own.
                    OpenConnection();
                    DbDataReader dbDataReader = dbCommand.ExecuteReader();
                    if (dbDataReader != null)
                    {
                        while (dbDataReader.Read())
                        {
                            // Only EndDate and Type are null-checked and become empty strings. A
                            // NULL in any other read column throws, and the catch below logs it
                            // and returns the rows read before it.
                            discoveryList.Add(new DiscoverySummary()
                            {
                                ScanId = dbDataReader.GetInt32(0),
                                ScanName = dbDataReader.GetString(1),
                                ScanType = dbDataReader.GetString(2),
                                StartDate = dbDataReader.GetString(3),
                                EndDate = dbDataReader.IsDBNull(4) ? "" : dbDataReader.GetString(4),
                                Status = dbDataReader.GetString(6),
                                TotalAssets = dbDataReader.GetInt32(7),
                                DiscoveredAssets = dbDataReader.GetInt32(8),
                                NotDiscoveredAssets = dbDataReader.GetInt32(9),
                                Type = dbDataReader.IsDBNull(10) ? "" : dbDataReader.GetString(10),
                            });
                        }
                    }
                    dbDataReader.Close();
                    CloseConnection();
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while getting Discovery Summary. ", ex);
            }
            return discoveryList;
        }

        internal void UpdateDiscoverySummary(DiscoverySummary discovery)
        {
            try
            {
                using (DbCommand dbCommand = GetSqlCommand())
                {
                    // Only Status is written. The affected-row count is discarded, so the debug
                    // line below is logged even when no row has this ScanId.
                    dbCommand.CommandText = "UPDATE discoverysummary  SET Status=@Status WHERE ScanId=@ScanId";
                    dbCommand.Parameters.Add(dbCommand.GetParameter("@ScanId", discovery.ScanId));
                    dbCommand.Parameters.Add(dbCommand.GetParameter("@Status", discovery.Status));
                    ExecuteNonQuery(dbCommand);
                    Shared.Logger.Debug(discovery.Status + " value updated successfully for scan : " + discovery.ScanName);
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while Updating Discovery Summary : Scan name : " + discovery.ScanName + ", ", ex);
            }
        }

        internal List<DiscoveryInfo> GetPendingDiscoveryInfosToSend()
        {
            List<DiscoveryInfo> discoveryInfos = new List<DiscoveryInfo>();
            try
            {
                using (DbCommand dbCommand = GetSqlCommand())
                {
                    // Pending means issent is 0 for the current poller; rows belonging to other
                    // pollers are never returned.
                    dbCommand.CommandText = "SELECT id,jsondata ,issent ,discoverytype,commandid ,networkid ,uuid ,addassetincmdb ,scanpurpose  from discoveryinfo d where pollerid =@PollerId and issent=0";
                    dbCommand.Parameters.Add(dbCommand.GetParameter("@PollerId", Shared.PollerId));
                    Shared.Logger.Debug("Query : " + dbCommand.CommandText);
                    OpenConnection();
                    DbDataReader dbDataReader = dbCommand.ExecuteReader();
                    if (dbDataReader != null)
                    {
                        while (dbDataReader.Read())
                        {
                            // issent is stored as an integer and converted with Convert.ToBoolean,
                            // so 0 is false and any other value is true. None of these columns is
                            // null-checked, so a NULL throws and is logged by the catch.
                            discoveryInfos.Add(new DiscoveryInfo()
                            {
                                id = dbDataReader.GetInt32(0),
                                jsondata = dbDataReader.GetString(1),
                                issent = Convert.ToBoolean(dbDataReader.GetInt32(2)),
                                discoverytype = dbDataReader.GetInt32(3),
                                commandid = dbDataReader.GetInt32(4),
                                networkid = dbDataReader.GetInt32(5),
                                uuid = dbDataReader.GetString(6),
                                addassetincmdb = dbDataReader.GetInt32(7),
                                scanpurpose = dbDataReader.GetString(8)
                            });
                        }
                    }
                    dbDataReader.Close();
                    CloseConnection();
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while Getting pending data. ", ex);
            }
            return discoveryInfos;
        }

        /// <summary>
        /// Insert Row into Database
        /// </summary>
        /// <param name="discoveryInfo"></param>
        /// <returns>
        /// Number of rows affected
        /// </returns>
        public int InsertIntoDiscoveryTable(DiscoveryInfo discoveryInfo)
        {
            // The caller's issent and discoverytype are ignored. Every row is stamped with issent
            // 0, discoverytype 1, a NULL comment, the current UTC time and Shared.PollerId, so it
            // is picked up as pending. A successful insert returns 1, and errors throw.
            using (DbCommand dbCommand = GetSqlCommand())
            {
                //Set command query
                dbCommand.CommandText = "INSERT INTO discoveryinfo (jsondata,pollerid,inserttime,issent,comment,discoverytype,commandid,networkid,uuid,addassetincmdb,scanpurpose) VALUES (@JsonData,@PollerId,@InsertTime,@IsSent,@Comment,@DiscoveryType,@CommandId,@NetworkId,@uuid,@AddAssetInCmdb,@ScanPurpose)";
                dbCommand.Parameters.Add(dbCommand.GetParameter("@JsonData", discoveryInfo.jsondata));
                dbCommand.Parameters.Add(dbCommand.GetParameter("@PollerId", Shared.PollerId));
                dbCommand.Parameters.Add(dbCommand.GetParameter("@InsertTime", DateTime.UtcNow));
                dbCommand.Parameters.Add(dbCommand.GetParameter("@IsSent", 0));
                dbCommand.Parameters.Add(dbCommand.GetParameter("@Comment", DBNull.Value));
                dbCommand.Parameters.Add(dbCommand.GetParameter("@DiscoveryType", 1));
                dbCommand.Parameters.Add(dbCommand.GetParameter("@CommandId", discoveryInfo.commandid));
                dbCommand.Parameters.Add(dbCommand.GetParameter("@NetworkId", discoveryInfo.networkid));
                dbCommand.Parameters.Add(dbCommand.GetParameter("@uuid", discoveryInfo.uuid));
                dbCommand.Parameters.Add(dbCommand.GetParameter("@AddAssetInCmdb", discoveryInfo.addassetincmdb));
                dbCommand.Parameters.Add(dbCommand.GetParameter("@ScanPurpose", discoveryInfo.scanpurpose));
                return ExecuteNonQuery(dbCommand);
            }
        }

        /// <summary>
        /// Insert Row into Database
        /// </summary>
        /// <param name="id"></param>
        /// <param name="json"></param>
        /// <returns>
        /// false : Failure
        /// true : Success
        /// </returns>
        public bool InsertIntoTable(int id, string json)
        {
            // VALUES relies on TEST's column order, Id then jsondata, as created by CreateTable.
            // Reusing an existing id in the primary key raises a constraint SqliteException
            // instead of returning false. The parameters are matched by name, so their add order
            // does not matter.
            using (DbCommand dbCommand = GetSqlCommand())
            {
                //Set command query
                dbCommand.CommandText = "INSERT INTO TEST VALUES (@Id,@JsonData)";
                DbParameter jsonParameter = dbCommand.CreateParameter();
                jsonParameter.ParameterName = "@JsonData";
                jsonParameter.Value = json;
                DbParameter idParameter = dbCommand.CreateParameter();
                idParameter.ParameterName = "@Id";
                idParameter.Value = id;
                dbCommand.Parameters.Add(idParameter);
                dbCommand.Parameters.Add(jsonParameter);

                //execute query
                return ExecuteNonQuery(dbCommand) != -1;
            }


        }

        public bool UpdateTable(int id, string json)
        {
            // Returns true even when no row has this id, because the update then affects 0 rows
            // and 0 is not -1. SQLite matches JsonData to the jsondata column regardless of case.
            using (DbCommand dbCommand = GetSqlCommand())
            {
                //Set command query
                dbCommand.CommandText = "Update TEST SET JsonData=@JsonData WHERE Id=@Id";
                DbParameter jsonParameter = dbCommand.CreateParameter();
                jsonParameter.ParameterName = "@JsonData";
                jsonParameter.Value = json;
                dbCommand.Parameters.Add(jsonParameter);
                dbCommand.Parameters.Add(dbCommand.GetParameter("@Id", id));

                //execute query
                return ExecuteNonQuery(dbCommand) != -1;
            }


        }

        public string GetJsonData(int id)
        {
            using (DbCommand dbCommand = GetSqlCommand())
            {
                //Set command query
                dbCommand.CommandText = "SELECT Jsondata From TEST WHERE Id=@Id";
                // ExecuteScalar yields null when no row matches, and Convert.ToString turns that
                // into an empty string, so a missing id returns "" rather than null.
                dbCommand.Parameters.Add(dbCommand.GetParameter("@Id", id));
                //execute query
                return Convert.ToString(ExecuteScalar(dbCommand));
            }


        }

        /// <summary>
        /// Get Db Command
        /// </summary>
        /// <returns></returns>
        private DbCommand GetSqlCommand()
        {
            // Every command is bound to the shared connection, so the connection must be open
            // before any command executes.
            return _connection.CreateCommand();
        }

        /// <summary>
        /// Opens, executes and closes around a single command. If execution throws, the close is
        /// skipped and the connection stays open until a later CloseConnection, and the next
        /// OpenConnection reuses it.
        /// </summary>
        private int ExecuteNonQuery(DbCommand dbCommand)
        {
            OpenConnection();
            int numberOfRowsAffected = dbCommand.ExecuteNonQuery();
            CloseConnection();
            return numberOfRowsAffected;
        }


        /// <summary>
        /// Uses the same open-execute-close pattern and returns the first column of the first row,
        /// or null when the result is empty.
        /// </summary>
        private object ExecuteScalar(DbCommand dbCommand)
        {
            OpenConnection();
            object retval = dbCommand.ExecuteScalar();
            CloseConnection();
            return retval;
        }

        private DbDataReader ExecuteReader(DbCommand dbCommand)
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
        /// A lazy iterator: the command runs only when enumeration starts, and the reader is
        /// disposed when enumeration ends or the enumerator is disposed. It never opens the
        /// connection, so cmd's connection must already be open for the whole enumeration.
        /// </summary>
        public IEnumerable<S> GetData<S>(DbCommand cmd, Func<IDataRecord, S> selector)
        {
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    yield return selector(r);
        }

        public List<WOLDetail> GetWolDetail()
        {
            List<WOLDetail> wolDetails = new List<WOLDetail>();
            try
            {
                using (DbCommand dbCommand = GetSqlCommand())
                {
                    // select * makes the ordinals below depend on the WOLCommand table's column
                    // order, from ID at 0 through status at 7.
                    dbCommand.CommandText = "select * from WOLCommand;";
                    Shared.Logger.Debug("Query : " + dbCommand.CommandText);
                    OpenConnection();
                    DbDataReader dbDataReader = dbCommand.ExecuteReader();
                    if (dbDataReader != null)
                    {
                        while (dbDataReader.Read())
                        {
                            // The integer status is cast to WOLCommandStatus without validation,
                            // so a stored 9 yields an undefined enum value rather than an error.
                            // Any NULL column throws and is logged by the catch.
                            wolDetails.Add(new WOLDetail()
                            {
                                ID = dbDataReader.GetInt32(0),
                                historyID = dbDataReader.GetInt32(1),
                                ipAddress = dbDataReader.GetString(2),
                                macAddress = dbDataReader.GetString(3),
                                broadcastAddress = dbDataReader.GetString(4),
                                subnetMask = dbDataReader.GetString(5),
                                wolport = dbDataReader.GetInt32(6),
                                status = (WOLCommandStatus)dbDataReader.GetInt32(7)
                            });
                        }
                    }
                    dbDataReader.Close();
                    CloseConnection();
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while getting WOL Command Summary. ", ex);
            }
            return wolDetails;
        }

    }
}
