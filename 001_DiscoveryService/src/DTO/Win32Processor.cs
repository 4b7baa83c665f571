/*
 * Holds one processor record as a flat set of string properties, and the Win32_Processor list lets
 * an instance wrap several such records of its own type. Every scalar member defaults to an empty
 * string and the list to null. Code reading a container must therefore check the list first, and
 * code reading an item can treat "" as absent. Numeric, boolean and identifier values all stay as
 * text and are not validated here.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class Win32Processor
    {
        /// <summary>
        /// Null until set. Because it holds the same type, a record could itself carry a nested
        /// list, and nothing in this type prevents that.
        /// </summary>
        public List<Win32Processor> Win32_Processor { get; set; }
        public string addresswidth { get; set; } = "";
        public string architecture { get; set; } = "";
        public string assettag { get; set; } = "";
        public string availability { get; set; } = "";
        public string caption { get; set; } = "";
        public string characteristics { get; set; } = "";
        public string configmanagererrorcode { get; set; } = "";
        public string configmanageruserconfig { get; set; } = "";
        public string cpustatus { get; set; } = "";
        public string creationclassname { get; set; } = "";
        public string currentclockspeed { get; set; } = "";
        public string currentvoltage { get; set; } = "";
        public string datawidth { get; set; } = "";
        public string description { get; set; } = "";
        public string deviceid { get; set; } = "";
        public string errorcleared { get; set; } = "";
        public string errordescription { get; set; } = "";
        public string extclock { get; set; } = "";
        public string family { get; set; } = "";
        public string installdate { get; set; } = "";
        public string l2cachesize { get; set; } = "";
        public string l2cachespeed { get; set; } = "";
        public string l3cachesize { get; set; } = "";
        public string l3cachespeed { get; set; } = "";
        public string lasterrorcode { get; set; } = "";
        public string level { get; set; } = "";
        /// <summary>
        /// Load percentage is text and is "" when never set. A caller wanting a number has to tell
        /// "" apart from a real "0", because int.Parse("") throws FormatException.
        /// </summary>
        public string loadpercentage { get; set; } = "";
        public string manufacturer { get; set; } = "";
        public string maxclockspeed { get; set; } = "";
        public string name { get; set; } = "";
        /// <summary>
        /// Core, enabled-core and logical-processor counts are separate strings with no rule tying
        /// them together here. Comparing "16" with "8" as text ranks "8" higher.
        /// </summary>
        public string numberofcores { get; set; } = "";
        public string numberofenabledcore { get; set; } = "";
        public string numberoflogicalprocessors { get; set; } = "";
        public string otherfamilydescription { get; set; } = "";
        public string partnumber { get; set; } = "";
        public string pnpdeviceid { get; set; } = "";
        public string powermanagementcapabilities { get; set; } = "";
        public string powermanagementsupported { get; set; } = "";
        /// <summary>
        /// Identifiers like this one are kept as text, which preserves leading zeros that a numeric
        /// parse would drop: "0012" becomes 12.
        /// </summary>
        public string processorid { get; set; } = "";
        public string processortype { get; set; } = "";
        public string revision { get; set; } = "";
        public string role { get; set; } = "";
        public string secondleveladdresstranslationextensions { get; set; } = "";
        public string serialnumber { get; set; } = "";
        public string socketdesignation { get; set; } = "";
        public string status { get; set; } = "";
        public string statusinfo { get; set; } = "";
        public string stepping { get; set; } = "";
        public string systemcreationclassname { get; set; } = "";
        public string systemname { get; set; } = "";
        public string threadcount { get; set; } = "";
        public string uniqueid { get; set; } = "";
        public string upgrademethod { get; set; } = "";
        public string version { get; set; } = "";
        public string virtualizationfirmwareenabled { get; set; } = "";
        public string vmmonitormodeextensions { get; set; } = "";
        public string voltagecaps { get; set; } = "";
    }

}
