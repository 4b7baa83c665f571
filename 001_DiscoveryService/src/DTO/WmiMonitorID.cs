/*
 * Holds one monitor-identity record in public fields that start as null, and the WMIMonitorID list
 * can wrap several records.
 */
using System.Collections.Generic;
namespace DiscoveryService.DTO
{
    public class WmiMonitorID
    {
        /// <summary>
        /// The list differs from the class name only in letter case, which C# accepts because
        /// identifiers are case-sensitive.
        /// </summary>
        public List<WmiMonitorID> WMIMonitorID { get; set; }
        // Properties
            #region Properties
        public string active;
        public string instancename;
        public string manufacturername;
        public string manufacturernamelength;
        public string productcodeid;
        public string serialnumberid;
        public string weekofmanufacture;
        public string yearofmanufacture;
        public string userfriendlyname;
        public string userfriendlynamelength;
            #endregion
    }
}
