/*
 * Holds one cache-memory record as string properties, each defaulting to an empty string, with a
 * trailing list property that lets the type wrap many records. Because every value is text, sizes,
 * speeds, addresses and error details carry no type checks. Consumers parse them and must decide
 * how to treat an empty string, which is what any member holds if nothing assigns it.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class Win32CacheMemory
    {
        public string access { get; set; } = "";

        
        public string additionalerrordata { get; set; } = "";

        
        public string associativity { get; set; } = "";

        
        public string availability { get; set; } = "";

        
        /// <summary>
        /// Block size, cache speed and similar sizing values are strings, so any arithmetic, such
        /// as installed size divided by block size, needs both values parsed first and a guard
        /// against zero.
        /// </summary>
        public string blocksize { get; set; } = "";

        
        public string cachespeed { get; set; } = "";

        
        public string cachetype { get; set; } = "";

        
        public string caption { get; set; } = "";

        
        public string configmanagererrorcode { get; set; } = "";

        
        public string configmanageruserconfig { get; set; } = "";

        
        public string correctableerror { get; set; } = "";

        
        public string creationclassname { get; set; } = "";

        
        public string currentsram { get; set; } = "";

        
        public string description { get; set; } = "";

        
        public string deviceid { get; set; } = "";

        
        public string endingaddress { get; set; } = "";

        
        /// <summary>
        /// The members from here through errortransfersize group error details, all as text
        /// defaulting to empty. An empty value cannot be told apart from a producer that sent an
        /// empty string.
        /// </summary>
        public string erroraccess { get; set; } = "";

        
        public string erroraddress { get; set; } = "";

        
        public string errorcleared { get; set; } = "";

        
        public string errorcorrecttype { get; set; } = "";

        
        public string errordata { get; set; } = "";

        
        public string errordataorder { get; set; } = "";

        
        public string errordescription { get; set; } = "";

        
        public string errorinfo { get; set; } = "";

        
        public string errormethodology { get; set; } = "";

        
        public string errorresolution { get; set; } = "";

        
        public string errortime { get; set; } = "";

        
        public string errortransfersize { get; set; } = "";

        
        public string flushtimer { get; set; } = "";

        
        public string installdate { get; set; } = "";

        
        public string installedsize { get; set; } = "";

        
        public string lasterrorcode { get; set; } = "";

        
        public string level { get; set; } = "";

        
        public string linesize { get; set; } = "";

        
        public string location { get; set; } = "";

        
        public string maxcachesize { get; set; } = "";

        
        public string name { get; set; } = "";

        
        public string numberofblocks { get; set; } = "";

        
        public string othererrordescription { get; set; } = "";

        
        public string pnpdeviceid { get; set; } = "";

        
        public string powermanagementcapabilities { get; set; } = "";

        
        public string powermanagementsupported { get; set; } = "";

        
        public string purpose { get; set; } = "";

        
        public string readpolicy { get; set; } = "";

        
        public string replacementpolicy { get; set; } = "";

        
        /// <summary>
        /// Address range bounds are strings with no numeric width imposed, so converting them needs
        /// a numeric type large enough for whatever values arrive.
        /// </summary>
        public string startingaddress { get; set; } = "";

        
        public string status { get; set; } = "";

        
        public string statusinfo { get; set; } = "";

        
        public string supportedsram { get; set; } = "";

        
        public string systemcreationclassname { get; set; } = "";

        
        public string systemleveladdress { get; set; } = "";

        
        public string systemname { get; set; } = "";

        
        public string writepolicy { get; set; } = "";
        /// <summary>
        /// The only member without an initializer, so it is null until set; iterating it unchecked
        /// throws NullReferenceException.
        /// </summary>
        public List<Win32CacheMemory> Win32_CacheMemory { get; set; }
    }
}
