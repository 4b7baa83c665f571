/*
 * SnmpCustomProps wraps a list of SnmpPropertyRest entries, each describing one OID with a label,
 * a field type and a table name alongside the common audit fields.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class SnmpCustomProps
    {
        public List<SnmpPropertyRest> snmpPropertyRests { get; set; }
    }
    public class SnmpPropertyRest
    {
        public int id { get; set; }
        public int updatedById { get; set; }
        public long updatedTime { get; set; }
        public int createdById { get; set; }
        public long createdTime { get; set; }
        public bool removed { get; set; }
        public bool inActive { get; set; }
        public bool updatebleOob { get; set; }
        public bool deleteableOob { get; set; }
        public int refId { get; set; }
        public string oid { get; set; }
        public string oidLablel { get; set; }
        public string fieldType { get; set; }
        public string tableName { get; set; }
    }
}
