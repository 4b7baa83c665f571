/*
 * Holds discovery method names as string constants, along with a short list of some of them.
 */
using System;
using System.Collections.Generic;

namespace DiscoveryService.Utils
{
    class DiscoveryType
    {
        internal const String WMI = "wmi";
        internal const String SSH = "ssh";
        internal const String VMWARE = "vmware";
        internal const String SCCM = "sccm";
        internal const String SNMP = "snmp";
        internal const String SNMP_V3 = "snmp_v3";
        internal const String SSHOSNAME = "sshosname";
        internal const String SCCMIP = "sccmip";
        internal const String SNMP_IP = "snmpip";
        internal const String NUTANIX = "nutanix";
        internal const String AWS = "aws";
        internal const String AZURE = "azure";
        internal const String OAUTH = "oauth";
        /// <summary>
        /// The list is mutable and holds just three of the thirteen names, written as literals
        /// rather than by reference to the constants above, so changing a constant does not change
        /// this list.
        /// </summary>
        internal static List<String> discoveryTypeList = new List<string>()
        { "wmi", "ssh", "vmware"};
    }
}
