/*
 * Holds one computer-system record as string properties that all default to empty strings, plus an
 * uninitialized list property at the end that lets the same type wrap several records. Counts,
 * memory size, time-zone offset and many flags are stored as text, so none of them is
 * range-checked or typed here. Each consumer parses what it needs and must handle the empty
 * default. Identity values such as name, domain, workgroup and uuid sit alongside hardware and
 * power settings in one flat shape.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class Win32ComputerSystem
    {
        public string adminpasswordstatus { get; set; } = "";

        
        public string automaticmanagedpagefile { get; set; } = "";

        
        public string automaticresetbootoption { get; set; } = "";

        
        public string automaticresetcapability { get; set; } = "";

        
        public string bootoptiononlimit { get; set; } = "";

        
        public string bootoptiononwatchdog { get; set; } = "";

        
        public string bootromsupported { get; set; } = "";

        
        public string bootupstate { get; set; } = "";

        
        public string bootstatus { get; set; } = "";

        
        public string caption { get; set; } = "";

        
        public string chassisbootupstate { get; set; } = "";

        
        public string chassisskunumber { get; set; } = "";

        
        public string creationclassname { get; set; } = "";

        
        /// <summary>
        /// The time-zone offset is a string, so applying it to a time needs a numeric parse that
        /// tolerates the empty default.
        /// </summary>
        public string currenttimezone { get; set; } = "";

        
        public string daylightineffect { get; set; } = "";

        
        public string description { get; set; } = "";

        
        public string dnshostname { get; set; } = "";

        
        public string domain { get; set; } = "";

        
        public string domainrole { get; set; } = "";

        
        public string enabledaylightsavingstime { get; set; } = "";

        
        public string frontpanelresetstatus { get; set; } = "";

        
        public string hypervisorpresent { get; set; } = "";

        
        public string infraredsupported { get; set; } = "";

        
        public string initialloadinfo { get; set; } = "";

        
        public string installdate { get; set; } = "";

        
        public string keyboardpasswordstatus { get; set; } = "";

        
        public string lastloadinfo { get; set; } = "";

        
        public string manufacturer { get; set; } = "";

        
        public string model { get; set; } = "";

        
        public string name { get; set; } = "";

        
        public string nameformat { get; set; } = "";

        
        public string networkservermodeenabled { get; set; } = "";

        
        /// <summary>
        /// Processor counts are text, and comparing them as strings orders "16" before "8", so
        /// parse them before comparing.
        /// </summary>
        public string numberoflogicalprocessors { get; set; } = "";

        
        public string numberofprocessors { get; set; } = "";

        
        /// <summary>
        /// This is a single string even though the name suggests a bitmap or array, and this type
        /// fixes no encoding for multi-valued content.
        /// </summary>
        public string oemlogobitmap { get; set; } = "";

        
        public string oemstringarray { get; set; } = "";

        
        public string partofdomain { get; set; } = "";

        
        public string pauseafterreset { get; set; } = "";

        
        public string pcsystemtype { get; set; } = "";

        
        public string pcsystemtypeex { get; set; } = "";

        
        public string powermanagementcapabilities { get; set; } = "";

        
        public string powermanagementsupported { get; set; } = "";

        
        public string poweronpasswordstatus { get; set; } = "";

        
        public string powerstate { get; set; } = "";

        
        public string powersupplystate { get; set; } = "";

        
        public string primaryownercontact { get; set; } = "";

        
        public string primaryownername { get; set; } = "";

        
        public string resetcapability { get; set; } = "";

        
        public string resetcount { get; set; } = "";

        
        public string resetlimit { get; set; } = "";

        
        public string roles { get; set; } = "";

        
        public string status { get; set; } = "";

        
        public string supportcontactdescription { get; set; } = "";

        
        public string systemfamily { get; set; } = "";

        
        public string systemskunumber { get; set; } = "";

        
        public string systemstartupdelay { get; set; } = "";

        
        public string systemstartupoptions { get; set; } = "";

        
        public string systemstartupsetting { get; set; } = "";

        
        public string systemtype { get; set; } = "";

        
        public string thermalstate { get; set; } = "";

        
        /// <summary>
        /// Memory size is text and may exceed int range once parsed; for example, 17179869184 is
        /// larger than 2147483647 and fits only in a long.
        /// </summary>
        public string totalphysicalmemory { get; set; } = "";

        
        public string username { get; set; } = "";

        
        public string wakeuptype { get; set; } = "";

        
        public string workgroup { get; set; } = "";

        /// <summary>
        /// Defaults to an empty string, so a record with no identifier still reads as "", and two
        /// such records compare equal on this member.
        /// </summary>
        public string uuid { get; set; } = "";
        /// <summary>
        /// Null until assigned, unlike the scalar members above.
        /// </summary>
        public List<Win32ComputerSystem> Win32_ComputerSystem { get; set; }
    }
}
