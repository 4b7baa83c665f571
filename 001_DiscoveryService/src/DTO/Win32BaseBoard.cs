/*
 * Holds one base-board record as string properties, each initialized to an empty string so an
 * unset value reads as "" rather than null. The list property at the end has no initializer, so
 * the type doubles as a wrapper whose collection is null until assigned. Flags, sizes and dates
 * are all plain text.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class Win32BaseBoard
    {
        public string caption { get; set; } = "";

        public string configoptions { get; set; } = "";

        public string creationclassname { get; set; } = "";

        public string depth { get; set; } = "";

        public string description { get; set; } = "";

        
        public string height { get; set; } = "";

        
        public string hostingboard { get; set; } = "";

        
        /// <summary>
        /// Yes/no style values such as this one are strings, so testing them means comparing text
        /// rather than reading a bool.
        /// </summary>
        public string hotswappable { get; set; } = "";

        
        public string installdate { get; set; } = "";

        
        public string manufacturer { get; set; } = "";

        
        public string model { get; set; } = "";

        
        public string name { get; set; } = "";

        
        public string otheridentifyinginfo { get; set; } = "";

        
        public string partnumber { get; set; } = "";

        
        public string poweredon { get; set; } = "";

        
        public string product { get; set; } = "";

        
        public string removable { get; set; } = "";

        
        public string replaceable { get; set; } = "";

        
        public string requirementsdescription { get; set; } = "";

        
        public string requiresdaughterboard { get; set; } = "";

        
        public string serialnumber { get; set; } = "";

        
        public string sku { get; set; } = "";

        
        public string slotlayout { get; set; } = "";

        
        public string specialrequirements { get; set; } = "";

        
        public string status { get; set; } = "";

        
        public string tag { get; set; } = "";

        
        public string version { get; set; } = "";

        
        public string weight { get; set; } = "";

        
        public string width { get; set; } = "";
        /// <summary>
        /// Unlike every scalar here, this has no initializer and starts null, so check it before
        /// iterating.
        /// </summary>
        public List<Win32BaseBoard> Win32_BaseBoard { get; set; }
    }

    
}
