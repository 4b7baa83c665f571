/*
 * Holds one enclosure record as a flat set of string properties, and the Win32_SystemEnclosure
 * list lets an instance wrap several records of the same type. Strings default to an empty string
 * and the list to null. The list must be checked before use, while empty strings mark unset
 * values.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class Win32SystemEnclosure
    {
        public List<Win32SystemEnclosure> Win32_SystemEnclosure { get; set; }
        public string audiblealarm { get; set; } = "";
        public string breachdescription { get; set; } = "";
        public string cablemanagementstrategy { get; set; } = "";
        public string caption { get; set; } = "";
        /// <summary>
        /// Held in one string like every other member, so if the source sends several values they
        /// are not split into a list here.
        /// </summary>
        public string chassistypes { get; set; } = "";
        public string creationclassname { get; set; } = "";
        public string currentrequiredorproduced { get; set; } = "";
        /// <summary>
        /// Depth, height, weight and width are text with no unit attached, so any calculation needs
        /// both a parse and an agreed unit.
        /// </summary>
        public string depth { get; set; } = "";
        public string description { get; set; } = "";
        public string heatgeneration { get; set; } = "";
        public string height { get; set; } = "";
        public string hotswappable { get; set; } = "";
        public string installdate { get; set; } = "";
        public string lockpresent { get; set; } = "";
        public string manufacturer { get; set; } = "";
        public string model { get; set; } = "";
        public string name { get; set; } = "";
        public string numberofpowercords { get; set; } = "";
        public string otheridentifyinginfo { get; set; } = "";
        public string partnumber { get; set; } = "";
        public string poweredon { get; set; } = "";
        public string removable { get; set; } = "";
        public string replaceable { get; set; } = "";
        public string securitybreach { get; set; } = "";
        public string securitystatus { get; set; } = "";
        public string serialnumber { get; set; } = "";
        public string servicedescriptions { get; set; } = "";
        public string servicephilosophy { get; set; } = "";
        public string sku { get; set; } = "";
        public string smbiosassettag { get; set; } = "";
        public string status { get; set; } = "";
        public string tag { get; set; } = "";
        public string typedescriptions { get; set; } = "";
        public string version { get; set; } = "";
        public string visiblealarm { get; set; } = "";
        public string weight { get; set; } = "";
        public string width { get; set; } = "";
    }

}
