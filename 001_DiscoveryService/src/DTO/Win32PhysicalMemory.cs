/*
 * Holds one memory-module record as string properties, and the Win32_PhysicalMemory list lets an
 * instance act as a container for several records of the same type. Strings default to an empty
 * string and the list to null, so the list needs a null check before iteration.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class Win32PhysicalMemory
    {
        public List<Win32PhysicalMemory> Win32_PhysicalMemory { get; set; }
        public string attributes { get; set; } = "";
        public string banklabel { get; set; } = "";
        /// <summary>
        /// Capacity is text and can exceed the int range. "8589934592" is above 2147483647, so
        /// int.Parse throws OverflowException where long.Parse succeeds. An unset value is "",
        /// which either parse rejects with FormatException.
        /// </summary>
        public string capacity { get; set; } = "";
        public string caption { get; set; } = "";
        public string configuredclockspeed { get; set; } = "";
        public string configuredvoltage { get; set; } = "";
        public string creationclassname { get; set; } = "";
        public string datawidth { get; set; } = "";
        public string description { get; set; } = "";
        public string devicelocator { get; set; } = "";
        public string formfactor { get; set; } = "";
        public string hotswappable { get; set; } = "";
        public string installdate { get; set; } = "";
        public string interleavedatadepth { get; set; } = "";
        public string interleaveposition { get; set; } = "";
        public string manufacturer { get; set; } = "";
        public string maxvoltage { get; set; } = "";
        public string memorytype { get; set; } = "";
        public string minvoltage { get; set; } = "";
        public string model { get; set; } = "";
        public string name { get; set; } = "";
        public string otheridentifyinginfo { get; set; } = "";
        public string partnumber { get; set; } = "";
        public string positioninrow { get; set; } = "";
        public string poweredon { get; set; } = "";
        public string removable { get; set; } = "";
        public string replaceable { get; set; } = "";
        public string serialnumber { get; set; } = "";
        public string sku { get; set; } = "";
        public string smbiosmemorytype { get; set; } = "";
        /// <summary>
        /// Speed, and the clock and voltage members above, are held as text like the rest. An empty
        /// string, not zero, marks a value that was never set.
        /// </summary>
        public string speed { get; set; } = "";
        public string status { get; set; } = "";
        public string tag { get; set; } = "";
        public string totalwidth { get; set; } = "";
        public string typedetail { get; set; } = "";
        public string version { get; set; } = "";
    }

}
