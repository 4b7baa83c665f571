/*
 * Holds one installed-product record as string properties, with the Win32_Product list letting an
 * instance wrap several records of the same type. Strings start empty and the list starts null.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class Win32Product
    {
        public List<Win32Product> Win32_Product { get; set; }
        public string assignmenttype { get; set; } = "";
        public string caption { get; set; } = "";
        public string description { get; set; } = "";
        public string identifyingnumber { get; set; } = "";
        /// <summary>
        /// Both install-date members are plain strings with no parsing or format check, so ordering
        /// or comparing dates needs the caller to parse them. An empty string means no value was
        /// set.
        /// </summary>
        public string installdate { get; set; } = "";
        public string installdate2 { get; set; } = "";
        public string installlocation { get; set; } = "";
        public string installstate { get; set; } = "";
        public string helplink { get; set; } = "";
        public string helptelephone { get; set; } = "";
        public string installsource { get; set; } = "";
        public string language { get; set; } = "";
        public string localpackage { get; set; } = "";
        public string name { get; set; } = "";
        public string packagecache { get; set; } = "";
        public string packagecode { get; set; } = "";
        public string packagename { get; set; } = "";
        public string productid { get; set; } = "";
        public string regowner { get; set; } = "";
        public string regcompany { get; set; } = "";
        public string skunumber { get; set; } = "";
        public string transforms { get; set; } = "";
        public string urlinfoabout { get; set; } = "";
        public string urlupdateinfo { get; set; } = "";
        public string vendor { get; set; } = "";
        /// <summary>
        /// Like every other member here, this count is text and needs parsing before numeric use.
        /// </summary>
        public string wordcount { get; set; } = "";
        public string version { get; set; } = "";
    }

}
