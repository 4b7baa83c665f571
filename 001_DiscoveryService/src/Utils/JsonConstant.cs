/*
 * Holds JSON key strings. IPADDRESS, HOSTNAME, MACADDRESS, UUID and SERIALNUMBER have the same
 * text as the matching fields in Constants.
 */
using System;

namespace DiscoveryService.Utils
{
    class JsonConstant
    {
        internal const String IPADDRESS = "ipAddress";
        internal const String ERRORS = "errors";
        internal const String HOSTNAME = "hostName";
        internal const String MACADDRESS = "macAddress";
        internal const String UUID = "uuid";
        internal const String SERIALNUMBER = "serialNumber";
        internal const String BIOS_SERIALNUMBER = "biosSerialNumber";
        internal const String TYPE = "type";
        internal const String OSDATA = "osdata";
        /// <summary>
        /// This value is upper case, unlike the camelCase keys around it.
        /// </summary>
        internal const String NAME = "NAME";
        internal const String USERNAME = "username";
        internal const String PASSWORD = "password";
        internal const String ID = "id";
        internal const String STATUS = "status";
        internal const String SYSTEM_OID = "systemOid";
    }
}
