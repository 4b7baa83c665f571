/*
 * Holds one desktop-monitor record as string properties defaulting to empty, with the list
 * property declared first rather than last. That list has no initializer and stays null until
 * assigned. Screen size and pixel density are stored as text.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class Win32DesktopMonitor
    {
        public List<Win32DesktopMonitor> Win32_DesktopMonitor { get; set; }
        public string availability { get; set; } = "";

        
        public string bandwidth { get; set; } = "";

        
        public string caption { get; set; } = "";

        
        public string configmanagererrorcode { get; set; } = "";

        
        public string configmanageruserconfig { get; set; } = "";

        
        public string creationclassname { get; set; } = "";

        
        public string description { get; set; } = "";

        
        public string deviceid { get; set; } = "";

        
        /// <summary>
        /// The display type is stored as text, and this type does not interpret it.
        /// </summary>
        public string displaytype { get; set; } = "";

        
        public string errorcleared { get; set; } = "";

        
        public string errordescription { get; set; } = "";

        
        public string installdate { get; set; } = "";

        
        /// <summary>
        /// Lock state is text rather than a bool, so checking it means comparing strings.
        /// </summary>
        public string islocked { get; set; } = "";

        
        public string lasterrorcode { get; set; } = "";

        
        public string monitormanufacturer { get; set; } = "";

        
        public string monitortype { get; set; } = "";

        
        public string name { get; set; } = "";

        
        /// <summary>
        /// Horizontal and vertical densities are separate strings. Deriving, say, physical width
        /// from screenwidth needs both parsed, and a zero or empty density must be guarded against
        /// before dividing.
        /// </summary>
        public string pixelsperxlogicalinch { get; set; } = "";

        
        public string pixelsperylogicalinch { get; set; } = "";

        
        public string pnpdeviceid { get; set; } = "";

        
        public string powermanagementcapabilities { get; set; } = "";

        
        public string powermanagementsupported { get; set; } = "";

        
        public string screenheight { get; set; } = "";

        
        public string screenwidth { get; set; } = "";

        
        public string status { get; set; } = "";

        
        public string statusinfo { get; set; } = "";

        
        public string systemcreationclassname { get; set; } = "";

        
        public string systemname { get; set; } = "";
    }
}
