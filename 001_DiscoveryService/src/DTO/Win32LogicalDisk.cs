/*
 * Holds one logical-disk record as string properties defaulting to empty strings, with an
 * uninitialized list property declared first so the type can wrap a collection of disks. Space,
 * size, block counts and quota flags are all text, so capacity calculations depend on parsing done
 * by the consumer.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class Win32LogicalDisk
    {
        /// <summary>
        /// Null until assigned, while every scalar member below starts as an empty string.
        /// </summary>
        public List<Win32LogicalDisk> Win32_LogicalDisk { get; set; }
        public string access { get; set; } = "";

        
        public string availability { get; set; } = "";

        
        public string blocksize { get; set; } = "";

        
        public string caption { get; set; } = "";

        
        public string compressed { get; set; } = "";

        
        public string configmanagererrorcode { get; set; } = "";

        
        public string configmanageruserconfig { get; set; } = "";

        
        public string creationclassname { get; set; } = "";

        
        public string description { get; set; } = "";

        
        public string deviceid { get; set; } = "";

        
        public string drivetype { get; set; } = "";

        
        public string errorcleared { get; set; } = "";

        
        public string errordescription { get; set; } = "";

        
        public string errormethodology { get; set; } = "";

        
        public string filesystem { get; set; } = "";

        
        /// <summary>
        /// Free space pairs with size: once both parse, used space is size minus freespace. For
        /// example, 256000000000 minus 64000000000 gives 192000000000. If either value is empty,
        /// the calculation cannot proceed.
        /// </summary>
        public string freespace { get; set; } = "";

        
        public string installdate { get; set; } = "";

        
        public string lasterrorcode { get; set; } = "";

        
        public string maximumcomponentlength { get; set; } = "";

        
        public string mediatype { get; set; } = "";

        
        public string name { get; set; } = "";

        
        public string numberofblocks { get; set; } = "";

        
        public string pnpdeviceid { get; set; } = "";

        
        public string powermanagementcapabilities { get; set; } = "";

        
        public string powermanagementsupported { get; set; } = "";

        
        public string providername { get; set; } = "";

        
        public string purpose { get; set; } = "";

        
        /// <summary>
        /// Quota flags are strings rather than bools, so testing them means comparing text.
        /// </summary>
        public string quotasdisabled { get; set; } = "";

        
        public string quotasincomplete { get; set; } = "";

        
        public string quotasrebuilding { get; set; } = "";

        
        /// <summary>
        /// A parsed size can exceed int range, so it needs a long, and a size of zero must be
        /// guarded against before computing a percentage free.
        /// </summary>
        public string size { get; set; } = "";

        
        public string status { get; set; } = "";

        
        public string statusinfo { get; set; } = "";

        
        public string supportsdiskquotas { get; set; } = "";

        
        public string supportsfilebasedcompression { get; set; } = "";

        
        public string systemcreationclassname { get; set; } = "";

        
        public string systemname { get; set; } = "";

        
        public string volumedirty { get; set; } = "";

        
        public string volumename { get; set; } = "";

        
        public string volumeserialnumber { get; set; } = "";
    }
}
