/*
 * Holds one BIOS record as public string fields with no initializers, so unset values stay null;
 * the list property lets the same type carry many records. Version numbers are split across
 * separate major and minor strings.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class Win32Bios
    {
        /// <summary>
        /// Characteristic lists are held in a single string, and this type imposes no format on it.
        /// </summary>
        public string bioscharacteristics;
        public string biosversion;
        public string buildnumber;
        public string caption;
        public string codeset;
        public string currentlanguage;
        public string description;

        
        /// <summary>
        /// Major and minor parts are separate strings, so forming a combined version requires
        /// parsing each one and handling null.
        /// </summary>
        public string embeddedcontrollermajorversion;

        
        public string embeddedcontrollerminorversion;

        
        public string identificationcode;

        
        public string installablelanguages;

        
        public string installdate;

        
        public string languageedition;

        
        public string listoflanguages;

        
        public string manufacturer;

        
        public string name;

        
        public string othertargetos;

        
        public string primarybios;
        public string releasedate;

        
        public string serialnumber;

        
        public string smbiosbiosversion;

        
        public string smbiosmajorversion;

        
        public string smbiosminorversion;

        
        public string smbiospresent;

        
        public string softwareelementid;

        
        public string softwareelementstate;

        
        public string status;

        
        public string systembiosmajorversion;

        
        public string systembiosminorversion;

        
        public string targetoperatingsystem;
        public string version;
        /// <summary>
        /// The only property in the type; it is null until assigned.
        /// </summary>
        public List<Win32Bios> Win32_Bios { get; set; }
    }
}
