/*
 * Holds connection string templates for string.Format.
 */
using System;

namespace DiscoveryService.Utils
{
    class SQLConstant
    {
        /// <summary>
        /// Placeholders {0} through {4} are server, port, database, user and password. The port
        /// follows a comma inside Data Source.
        /// </summary>
        public static String CONNECTION_STRING = "Data Source={0},{1};Initial Catalog={2};Integrated Security=False;User ID={3};Password={4};";
        /// <summary>
        /// Uses integrated Windows authentication and needs only server, port and database.
        /// </summary>
        public static String CONNECTION_STRING_WINDOWS = "Data Source={0},{1};Initial Catalog={2};Integrated Security=SSPI;";
    }
}
