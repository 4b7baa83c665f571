/*
 * Holds operating-system details as flat string properties, and through the Win32_OperatingSystem
 * list it can also carry several such records, so one type serves as both the outer container and
 * each item in it. Every scalar property starts as an empty string, so a reader can test for
 * emptiness without a null check. The list starts as null and must be checked or assigned before
 * use. Counts, sizes and flags are all kept as text, so any arithmetic or comparison needs the
 * caller to parse them first.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class Win32OperatingSystem
    {
        /// <summary>
        /// Null until assigned, unlike the string members. The underscore keeps the name distinct
        /// from the class name, which C# requires because a member cannot share its enclosing
        /// type's name.
        /// </summary>
        public List<Win32OperatingSystem> Win32_OperatingSystem { get; set; }
        public string bootdevice { get; set; } = "";
        public string buildnumber { get; set; } = "";
        public string buildtype { get; set; } = "";
        public string caption { get; set; } = "";
        public string codeset { get; set; } = "";
        public string countrycode { get; set; } = "";
        public string creationclassname { get; set; } = "";
        public string cscreationclassname { get; set; } = "";
        public string csdversion { get; set; } = "";
        public string csname { get; set; } = "";
        public string currenttimezone { get; set; } = "";
        /// <summary>
        /// The four data-execution-prevention members keep their underscores as written, so any
        /// name-based mapping or lookup must spell them the same way.
        /// </summary>
        public string dataexecutionprevention_available { get; set; } = "";
        public string dataexecutionprevention_32bitapplications { get; set; } = "";
        public string dataexecutionprevention_drivers { get; set; } = "";
        public string dataexecutionprevention_supportpolicy { get; set; } = "";
        public string debug { get; set; } = "";
        public string description { get; set; } = "";
        public string distributed { get; set; } = "";
        public string encryptionlevel { get; set; } = "";
        public string foregroundapplicationboost { get; set; } = "";
        /// <summary>
        /// Memory and paging figures like this one are strings, so comparing them directly orders
        /// them as text: "9" sorts after "10". Parse them to a number before comparing or summing.
        /// </summary>
        public string freephysicalmemory { get; set; } = "";
        public string freespaceinpagingfiles { get; set; } = "";
        public string freevirtualmemory { get; set; } = "";
        public string largesystemcache { get; set; } = "";
        public string locale { get; set; } = "";
        public string manufacturer { get; set; } = "";
        public string maxnumberofprocesses { get; set; } = "";
        public string maxprocessmemorysize { get; set; } = "";
        public string muilanguages { get; set; } = "";
        public string name { get; set; } = "";
        public string numberoflicensedusers { get; set; } = "";
        public string numberofprocesses { get; set; } = "";
        public string numberofusers { get; set; } = "";
        public string operatingsystemsku { get; set; } = "";
        public string organization { get; set; } = "";
        public string osarchitecture { get; set; } = "";
        public string oslanguage { get; set; } = "";
        public string osproductsuite { get; set; } = "";
        public string ostype { get; set; } = "";
        public string othertypedescription { get; set; } = "";
        public string paeenabled { get; set; } = "";
        public string plusproductid { get; set; } = "";
        public string plusversionnumber { get; set; } = "";
        public string portableoperatingsystem { get; set; } = "";
        public string primary { get; set; } = "";
        public string producttype { get; set; } = "";
        public string registereduser { get; set; } = "";
        public string serialnumber { get; set; } = "";
        public string servicepackmajorversion { get; set; } = "";
        public string servicepackminorversion { get; set; } = "";
        public string sizestoredinpagingfiles { get; set; } = "";
        public string status { get; set; } = "";
        public string suitemask { get; set; } = "";
        public string systemdevice { get; set; } = "";
        public string systemdirectory { get; set; } = "";
        public string systemdrive { get; set; } = "";
        public string totalswapspacesize { get; set; } = "";
        public string totalvirtualmemorysize { get; set; } = "";
        public string totalvisiblememorysize { get; set; } = "";
        public string version { get; set; } = "";
        public string windowsdirectory { get; set; } = "";
    }


}
