/*
 * Shapes for SNMP device data: SNMPRoot wraps a list of CiListSNMP devices, each carrying its
 * interfaces as InterfaceList entries, while SNMPDATA holds a flag and two string-to-string maps.
 * All types are plain settable properties with no logic.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    //class SNMP rest
    public class CiListSNMP
    {
        public string description { get; set; }
        public string hostName { get; set; }
        public string macAddress { get; set; }
        public List<InterfaceList> interfaceList { get; set; }
        public string ipAddress { get; set; }
        public string systemOid { get; set; }
        public string serialNumber { get; set; }
        public string systemUpTime { get; set; }
        public string vendorName { get; set; }
        public string snmpDeviceType { get; set; }
        public string? type { get; set; }
        public int port { get; set; }
        /// <summary>
        /// scalarValueMap and tabularValueMap are untyped objects, so consumers must check their
        /// runtime type before use.
        /// </summary>
        public object? scalarValueMap { get; set; }
        public object? tabularValueMap { get; set; }
    }
    

    public class InterfaceList
    {
        public string type { get; set; }
        public int id { get; set; }
        public string ? updatedById { get; set; }

        /// <summary>
        /// In InterfaceList the audit and flag fields (updatedTime, createdTime, removed, inActive
        /// and the others) are strings, unlike the long and bool fields of the same names in other
        /// types here, so they must be parsed before numeric or boolean use.
        /// </summary>
        public string updatedTime { get; set; }

        public string createdById { get; set; }

        public string createdTime { get; set; }

        public string removed { get; set; }

        public string inActive { get; set; }

        public string updatebleOob { get; set; }

        public string deleteableOob { get; set; }

        public string refId { get; set; }

        public string description { get; set; }

        public string macAddress { get; set; }

        public float speed { get; set; }

        public string adminStatus { get; set; }

        public string operationalState { get; set; }

        public string interfaceType { get; set; }
    }

    public class SNMPRoot
    {
        public List<CiListSNMP> ciList { get; set; }
    }

    public class SNMPDATA
    {
        public bool cleanBeforeUpdate { get; set; }
        public Dictionary<string, string> deviceTypeMap { get; set; }
        public Dictionary<string, string> vendorMap { get; set; }
    }

}
