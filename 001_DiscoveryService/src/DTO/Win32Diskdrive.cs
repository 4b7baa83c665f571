/*
 * Holds one disk-drive record as public string fields with no initializers, so unset values read
 * as null rather than empty, unlike the property-based types beside it. A list property placed
 * among the fields lets the same type wrap a collection of drives. Geometry and size values are
 * all text, so deriving capacity or comparing drives needs parsing first.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class Win32Diskdrive
    {
        public string availability;
        public string bytespersector;
        public string capabilities;
        public string capabilitydescriptions;
        public string caption;

        
        public string compressionmethod;

        
        public string configmanagererrorcode;

        
        public string configmanageruserconfig;

        
        public string creationclassname;

        
        public string defaultblocksize;

        
        public string description;

        
        public string deviceid;

        
        public string errorcleared;

        
        public string errordescription;

        
        public string errormethodology;

        
        public string firmwarerevision;

        
        public string index;

        
        public string installdate;

        
        public string interfacetype;

        
        public string lasterrorcode;

        
        public string manufacturer;

        
        public string maxblocksize;

        
        public string maxmediasize;

        
        public string medialoaded;

        
        public string mediatype;

        
        public string minblocksize;

        
        public string model;

        
        public string name;

        
        public string needscleaning;

        
        public string numberofmediasupported;
        /// <summary>
        /// The only property, sitting midway among the fields; it is null until assigned.
        /// </summary>
        public List<Win32Diskdrive> Win32_DiskDrive { get; set; }

        
        public string partitions;

        
        public string pnpdeviceid;

        
        public string powermanagementcapabilities;

        
        public string powermanagementsupported;

        
        public string scsibus;

        
        public string scsilogicalunit;

        
        public string scsiport;

        
        public string scsitargetid;

        
        public string sectorspertrack;

        
        public string serialnumber;

        
        public string signature;

        
        /// <summary>
        /// Size is text, and a value such as 500107862016 exceeds int range once parsed, so
        /// converting it needs a long.
        /// </summary>
        public string size;
        public string status;

        
        public string statusinfo;

        
        public string systemcreationclassname;

        
        public string systemname;

        
        /// <summary>
        /// Cylinder, head, sector and track counts are separate strings, so multiplying them
        /// requires each to be parsed and null-checked.
        /// </summary>
        public string totalcylinders;

        
        public string totalheads;

        
        public string totalsectors;

        
        public string totaltracks;

        
        public string trackspercylinder;
    }
}
