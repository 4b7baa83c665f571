/*
 * Holds one motherboard-device record as string properties that all default to empty strings.
 * Unlike the sibling types, it has no self-typed list property, so it carries only a single record
 * and cannot wrap a collection.
 */
namespace DiscoveryService.DTO
{
    public class Win32MotherboardDevice
    {
        public string availability { get; set; } = "";

        
        public string caption { get; set; } = "";

        
        public string configmanagererrorcode { get; set; } = "";

        
        public string configmanageruserconfig { get; set; } = "";

        
        public string creationclassname { get; set; } = "";

        
        public string description { get; set; } = "";

        
        public string deviceid { get; set; } = "";

        
        public string errorcleared { get; set; } = "";

        
        public string errordescription { get; set; } = "";

        
        public string installdate { get; set; } = "";

        
        public string lasterrorcode { get; set; } = "";

        
        public string name { get; set; } = "";

        
        public string pnpdeviceid { get; set; } = "";

        
        public string powermanagementcapabilities { get; set; } = "";

        
        public string powermanagementsupported { get; set; } = "";

        
        /// <summary>
        /// Primary and secondary bus types are independent strings, and either may be empty, so
        /// nothing here guarantees that both are present.
        /// </summary>
        public string primarybustype { get; set; } = "";

        
        /// <summary>
        /// The revision is text, so comparing revisions needs a parse or an agreed string order.
        /// </summary>
        public string revisionnumber { get; set; } = "";

        
        public string secondarybustype { get; set; } = "";

        
        public string status { get; set; } = "";

        
        public string statusinfo { get; set; } = "";

        
        public string systemcreationclassname { get; set; } = "";

        
        public string systemname { get; set; } = "";
    }
}
