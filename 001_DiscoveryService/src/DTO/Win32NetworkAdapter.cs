/*
 * Holds one network-adapter record as public string fields with no initializers, so unset values
 * read as null. It ends with a list property that lets the same type wrap many adapters.
 * Addresses, speeds and indexes are all text.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class Win32NetworkAdapter
    {
        public string adaptertype;
        public string adaptertypeid;
        public string autosense;
        public string availability;
        public string caption;

        
        public string configmanagererrorcode;

        
        public string configmanageruserconfig;

        
        public string creationclassname;

        
        public string description;

        
        public string deviceid;

        
        public string errorcleared;

        
        public string errordescription;

        
        public string guid;

        
        /// <summary>
        /// Index and interface index are strings, so matching an adapter to a
        /// Win32NetworkAdapterConfiguration record by index means comparing these texts or parsing
        /// both.
        /// </summary>
        public string index;

        
        public string installdate;

        
        public string installed;

        
        public string interfaceindex;

        
        public string lasterrorcode;

        
        public string macaddress;

        
        public string manufacturer;

        
        public string maxnumbercontrolled;
        public string maxspeed;

        
        public string name;

        
        public string netconnectionid;

        
        public string netconnectionstatus;

        
        public string netenabled;

        
        public string permanentaddress;

        
        public string physicaladapter;

        
        public string pnpdeviceid;

        
        public string powermanagementsupported;

        
        public string productname;

        
        public string servicename;

        
        /// <summary>
        /// Speed and maxspeed are text, and a parsed speed such as 10000000000 exceeds int range,
        /// so it needs a long.
        /// </summary>
        public string speed;

        
        public string status;

        
        public string statusinfo;
        public string systemcreationclassname;

        
        public string systemname;

        
        public string timeoflastreset;
        public List<Win32NetworkAdapter> Win32_NetworkAdapter { get; set; }
    }
}
