/*
 * Holds one keyboard record as string properties defaulting to empty strings, with an
 * uninitialized list property declared first so the type can also wrap a collection. Every value,
 * including counts and status flags, is text.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class Win32Keyboard
    {
        /// <summary>
        /// Null until assigned, unlike the scalar members below, so check it before iterating.
        /// </summary>
        public List<Win32Keyboard> Win32_Keyboard { get; set; }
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

        
        public string islocked { get; set; } = "";

        
        public string lasterrorcode { get; set; } = "";

        
        /// <summary>
        /// The layout code is kept as an opaque string, and this type does not interpret it.
        /// </summary>
        public string layout { get; set; } = "";

        
        public string name { get; set; } = "";

        
        /// <summary>
        /// The function-key count is text, so numeric use needs a parse that handles the empty
        /// default.
        /// </summary>
        public string numberoffunctionkeys { get; set; } = "";

        
        public string password { get; set; } = "";

        
        public string pnpdeviceid { get; set; } = "";

        
        public string powermanagementcapabilities { get; set; } = "";

        
        public string powermanagementsupported { get; set; } = "";

        
        public string status { get; set; } = "";

        
        public string statusinfo { get; set; } = "";

        
        public string systemcreationclassname { get; set; } = "";

        
        public string systemname { get; set; } = "";
    }
}
