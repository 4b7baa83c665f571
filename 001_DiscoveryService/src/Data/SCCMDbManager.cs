/*
 * Wraps one SQL Server connection and runs fixed queries against inventory views to read resource
 * IDs, IP and MAC addresses, host name, chassis type and SMBIOS GUID. It also runs caller-supplied
 * queries as lists of row dictionaries. The constructor creates the connection without opening it.
 * No query method opens or closes it, so callers call OpenConnection first and CloseConnection
 * when done. The per-resource queries share AddResourceIdParameter to bind @resourceId. They log
 * and return null or false on error, while GetCIData lets exceptions propagate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using static DiscoveryService.Shared;

namespace DiscoveryService.Data;

internal class SCCMDbManager
{
    bool isWindowsAuthentication = true;
    /// <summary>
    /// The single connection used by every method; Connection and GetConnection hand out this same
    /// instance, so a caller closing it affects all later queries here.
    /// </summary>
    private DbConnection _connection;
    public SCCMDbManager(string connectionString)
    {
        // Creating a SqlConnection does not open it; its state starts as Closed.
        _connection = new SqlConnection(connectionString);
    }
    public DbConnection Connection => _connection;
    public DbConnection GetConnection()
    {
        return _connection;
    }

    /// <summary>
    /// Returns true when the connection is already open or opens now. Any exception from Open is
    /// caught and becomes false, with nothing logged, so the caller gets no error detail.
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
        catch (Exception ex)
        {
            return false;
        }
    }

    public void CloseConnection()
    {
        // Any state other than Closed is closed; a second call sees Closed and does nothing.
        if (_connection.State != ConnectionState.Closed)
        {
            _connection.Close();
        }
    }
    public object GetIpAddressDetailFromResource(object resourceId)
    {
        object ipAddress = null;
        try
        {
            using (var command = _connection.CreateCommand())
            {
                command.CommandText = @"";
                Dictionary<string, object> columnValues = new Dictionary<string, object>();

                using (var reader = command.ExecuteReader())
                {
                    // Iterate through the rows of the result set
                    while (reader.Read())
                    {
                        columnValues.Add(System.Convert.ToString(reader[0]), reader[1]);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"Error while getting Ip address detail from resource : ");
        }

        return ipAddress;
    }
    /// <summary>
    /// Returns only the resource ID from the first row: ExecuteScalar reads column 0 of row 0 and
    /// ignores the ipaddr column and every other row. No rows and a logged error both give null.
    /// The query has no ORDER BY, so which resource comes first is not fixed by the query.
    /// </summary>
    public object GetResourceId()
    {
        object resourceId = null;
        try
        {
            using (var command = _connection.CreateCommand())
            {
                command.CommandText = $@"SELECT
                                                     DISTINCT SYS.ResourceID as resourceid,
                                                     NW.IpAddress0 as ipaddr
                                                     FROM
                                                     v_Gs_System SYS
                                                     JOIN v_Gs_Network_Adapter_Configuration NW
                                                     ON
                                                     SYS.ResourceId = NW.ResourceId
                                                     WHERE
                                                     NW.IPAddress0 is not null;";
                resourceId = command.ExecuteScalar();
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"Error while getting Ip address detail from resource : ");
        }

        return resourceId;
    }
    /// <summary>
    /// Returns the first non-null IpAddress0 for the resource. A null resourceId is bound as
    /// DBNull, and since SQL equality with NULL is never true, no row matches and the result is
    /// null.
    /// </summary>
    public object GetIpAddressFromResource(object resourceId)
    {
        object ipAddress = null;
        try
        {
            using (var command = _connection.CreateCommand())
            {
                command.CommandText = $@"SELECT
                                                    NW.IpAddress0 as ipaddr
                                                    FROM
                                                    v_Gs_Network_Adapter_Configuration NW
                                                    WHERE
                                                    NW.resourceid = @resourceId
                                                    AND NW.IpAddress0 is not null;";
                AddResourceIdParameter(command, resourceId);
                ipAddress = command.ExecuteScalar();
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"Error while getting Ip address detail from resource : ");
        }

        return ipAddress;
    }
    /// <summary>
    /// Fills the out strings from the first matching row and returns true once the query ran, even
    /// with no row, in which case all three stay empty. The domainname column is selected but not
    /// read. The inner joins drop a resource missing from any joined view, which also looks like no
    /// row.
    /// </summary>
    public bool GetHostNameChassisUUID(object resourceId, out string hostname, out string uuid, out string chassisType)
    {
        bool success = false;
        hostname = "";
        uuid = "";
        chassisType = "";
        try
        {
            using (var command = _connection.CreateCommand())
            {
                command.CommandText = $@"SELECT
                                                        SYS.Name0 as hostname,
                                                        CS.Domain0 as domainname,
                                                        SYSEN.ChassisTypes0 as chassistype,
                                                        SYSR.SMBIOS_GUID0 as uuid
                                                        FROM
                                                        v_GS_SYSTEM SYS 
                                                        INNER JOIN v_GS_SYSTEM_ENCLOSURE SYSEN on
                                                        SYS.ResourceID = SYSEN.ResourceID
                                                        INNER JOIN v_GS_COMPUTER_SYSTEM CS on
                                                        SYS.ResourceID = CS.ResourceID
                                                        INNER JOIN vSMS_R_System SYSR on
                                                        SYS.ResourceID = SYSR.ItemKey
                                                        WHERE
                                                        SYS.ResourceID = @resourceId";
                AddResourceIdParameter(command, resourceId);
                using (var reader = command.ExecuteReader())
                {
                    // Iterate through the rows of the result set
                    if (reader.Read())
                    {
                        // GetString throws on a NULL or non-string column. The catch then returns
                        // false, keeping any value already read: hostname can be filled while
                        // chassisType and uuid stay empty.
                        hostname = reader.GetString(0);
                        chassisType = reader.GetString(2);
                        uuid = reader.GetString(3);
                    }

                    success = true;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"Error while getting Ip address detail from resource : ");
        }

        return success;
    }
    /// <summary>
    /// Same pattern as GetIpAddressFromResource, for MACAddress0: the first non-null value, or null
    /// on no row or error.
    /// </summary>
    public object GetMacAddress(object resourceId)
    {
        object macAddress = null;
        try
        {
            using (var command = _connection.CreateCommand())
            {
                command.CommandText = $@"SELECT
                                                NW.MACAddress0 as macaddr
                                                FROM
                                                v_Gs_Network_Adapter_Configuration NW
                                                WHERE
                                                NW.resourceid = @resourceId
                                                AND NW.MACAddress0 IS NOT NULL;";
                AddResourceIdParameter(command, resourceId);
                Dictionary<string, object> columnValues = new Dictionary<string, object>();

                macAddress = command.ExecuteScalar();
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"Error while getting Ip address detail from resource : ");
        }

        return macAddress;

    }
    /// <summary>
    /// Runs the query text as given and returns a List&lt;object&gt; of Dictionary&lt;string,
    /// object&gt;, one per row, keyed by column name. No rows give an empty list rather than null.
    /// There is no try/catch, so connection and SQL errors reach the caller.
    /// </summary>
    public object GetCIData(string query)
    {
        object ciData = null;
        using (var command = _connection.CreateCommand())
        {
            List<object> datalist = new List<object>();
            command.CommandText = query;
            using (var reader = command.ExecuteReader())
            {
                // Iterate through the rows of the result set
                while (reader.Read())
                {
                    Dictionary<string, object> data = new Dictionary<string, object>();
                    for (int fieldCount = reader.VisibleFieldCount, i = 0; i < fieldCount; i++)
                    {
                        // Every value goes through GetString, so a NULL or non-string column
                        // throws, and two columns with the same name make Add throw.
                        data.Add(reader.GetName(i), reader.GetString(i));
                    }
                    datalist.Add(data);
                }

                ciData = datalist;
            }

        }
        return ciData;
    }

    /// <summary>
    /// A null resourceId is sent as DBNull.Value because ADO.NET treats a parameter whose Value is
    /// null as not supplied.
    /// </summary>
    private static void AddResourceIdParameter(DbCommand command, object resourceId)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = "@resourceId";
        parameter.Value = resourceId ?? DBNull.Value;
        command.Parameters.Add(parameter);
    }

}
