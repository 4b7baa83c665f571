/*
 * Holds SNMP version strings. SNMP_V3 here is "v3", unlike DiscoveryType.SNMP_V3, which is
 * "snmp_v3".
 */
using System;

namespace DiscoveryService.Utils.compliance
{
    class SNMPVersion
    {
        internal const String SNMP = "snmp";
        internal const String SNMP_V3 = "v3";
    }
}
