/*
 * Holds T-SQL text that reads inventory from database views keyed by ResourceID. GET_RESOURCE_ID
 * takes no arguments and returns resource IDs with their IP addresses. Every other query has one
 * '{0}' composite-format placeholder inside single quotes, so filling it with 42 yields ResourceID
 * = '42'. None of the texts contains another brace, so formatting touches only that placeholder.
 */
using System;

namespace DiscoveryService.Utils
{
    class SQLQueryConstant
    {
        ///Bios data
        internal const String GET_RESOURCE_ID = @"SELECT
                                                     DISTINCT SYS.ResourceID as resourceid,
                                                     NW.IpAddress0 as ipaddr
                                                     FROM
                                                     v_Gs_System SYS
                                                     JOIN v_Gs_Network_Adapter_Configuration NW
                                                     ON
                                                     SYS.ResourceId = NW.ResourceId
                                                     WHERE
                                                     NW.IPAddress0 is not null;";

        /// <summary>
        /// Returns one row per adapter configuration with a non-null IP for the resource. A
        /// resource with no IP gives an empty result.
        /// </summary>
        internal const String SELECT_IP_FROM_RESOURCE = @"SELECT
                                                    NW.IpAddress0 as ipaddr
                                                    FROM
                                                    v_Gs_Network_Adapter_Configuration NW
                                                    WHERE
                                                    NW.resourceid = '{0}'
                                                    AND NW.IpAddress0 is not null;";
        /// <summary>
        /// The inner joins across four views return no row if the resource is missing from any one
        /// of them. A resource with several enclosure rows returns several rows. The column aliases
        /// are lower case.
        /// </summary>
        internal const String GET_HOST_UUID_CHASSISTYPE = @"SELECT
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
                                                        SYS.ResourceID = '{0}'";

        /// <summary>
        /// A resource can return several rows, one per adapter configuration that has a MAC
        /// address.
        /// </summary>
        internal const String GET_MAC_ADDRESS = @"SELECT
                                                NW.MACAddress0 as macaddr
                                                FROM
                                                v_Gs_Network_Adapter_Configuration NW
                                                WHERE
                                                NW.resourceid = '{0}'
                                                AND NW.MACAddress0 IS NOT NULL;";

        ///Query to fetch data
        internal const String GET_WIN32_COMPUTERSYSTEM_DATA = "SELECT * FROM v_GS_COMPUTER_SYSTEM WHERE ResourceID = '{0}'";

        /// <summary>
        /// Each SELECT * query returns every column of its view, so the set of columns depends on
        /// that view's schema.
        /// </summary>
        internal const String GET_WIN32_BIOS_DATA = "SELECT * FROM v_GS_PC_BIOS WHERE ResourceID = '{0}'";

        internal const String GET_WIN32_OPERATINGSYSTEM_DATA = "SELECT * FROM v_GS_OPERATING_SYSTEM WHERE ResourceID = '{0}'";

        internal const String GET_WIN32_LOGICALDISK_DATA = "SELECT * FROM v_GS_LOGICAL_DISK WHERE ResourceID = '{0}'";

        internal const String GET_WIN32_MOTHERBOARD_DATA = "SELECT * FROM v_GS_MOTHERBOARD_DEVICE WHERE ResourceID = '{0}'";

        internal const String GET_WIN32_NETWORKADAPTER_DATA = "SELECT * FROM v_GS_NETWORK_ADAPTER WHERE ResourceID = '{0}'";

        /// <summary>
        /// Reads the same view as GET_MAC_ADDRESS and SELECT_IP_FROM_RESOURCE, but returns all of
        /// its columns.
        /// </summary>
        internal const String GET_WIN32_NETWORKADAPTERCONFIGURATION_DATA = "SELECT * FROM v_GS_NETWORK_ADAPTER_CONFIGURATION WHERE ResourceID = '{0}'";

        internal const String GET_WIN32_PHYSICALMEMORY_DATA = "SELECT * FROM v_GS_PHYSICAL_MEMORY WHERE ResourceID = '{0}'";

        internal const String GET_WIN32_PROCESSOR_DATA = "SELECT * FROM v_GS_PROCESSOR WHERE ResourceID = '{0}'";

        /// <summary>
        /// Reads the v_GS_DISK view.
        /// </summary>
        internal const String GET_WIN32_DISKDRIVE_DATA = "SELECT * FROM v_GS_DISK WHERE ResourceID = '{0}'";

        internal const String GET_WIN32_DESKTOPMONITOR_DATA = "SELECT * FROM v_GS_DESKTOP_MONITOR WHERE ResourceID = '{0}'";

        internal const String GET_WIN32_PRODUCTREG_DATA = "SELECT * FROM v_GS_ADD_REMOVE_PROGRAMS WHERE ResourceID = '{0}'";

        /// <summary>
        /// Reads the _64 companion of the view used by GET_WIN32_PRODUCTREG_DATA. Getting rows from
        /// both views takes two separate queries.
        /// </summary>
        internal const String GET_WIN32_PRODUCTREG_64_DATA = "SELECT * FROM v_GS_ADD_REMOVE_PROGRAMS_64 WHERE ResourceID = '{0}'";
    }
}
