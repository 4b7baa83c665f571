/*
 * Holds one pointing-device record as string properties, and the list member wraps several records
 * of the same type under a JSON key that matches the class name. The JsonProperty attribute from
 * Newtonsoft.Json is the only serialization mapping in this type; every other member relies on its
 * own name. Strings start empty and the list starts null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DiscoveryService.DTO
{
    public class Win32_PointingDevice
    {

        /// <summary>
        /// Null until assigned, while the strings default to "". A member cannot take its class's
        /// name, so the attribute binds it to the "Win32_PointingDevice" key.
        /// </summary>
        [JsonProperty("Win32_PointingDevice")]
        public List<Win32_PointingDevice> Win32_PointingDevices { get; set; }
        public string availability { get; set; } = "";
        public string caption { get; set; } = "";
        public string configmanagererrorcode { get; set; } = "";
        public string configmanageruserconfig { get; set; } = "";
        public string creationclassname { get; set; } = "";
        public string description { get; set; } = "";
        public string deviceid { get; set; } = "";
        public string deviceinterface { get; set; } = "";
        /// <summary>
        /// Speed thresholds, button count, resolution and sample rate are all text. An unset value
        /// is "", and any numeric use needs a parse that handles it.
        /// </summary>
        public string doublespeedthreshold { get; set; } = "";
        public string errorcleared { get; set; } = "";
        public string errordescription { get; set; } = "";
        /// <summary>
        /// Handedness and similar coded members keep the raw value as a string; no mapping to names
        /// happens here.
        /// </summary>
        public string handedness { get; set; } = "";
        public string hardwaretype { get; set; } = "";
        public string inffilename { get; set; } = "";
        public string infsection { get; set; } = "";
        public string installdate { get; set; } = "";
        public string islocked { get; set; } = "";
        public string lasterrorcode { get; set; } = "";
        public string manufacturer { get; set; } = "";
        public string name { get; set; } = "";
        public string numberofbuttons { get; set; } = "";
        public string pnpdeviceid { get; set; } = "";
        public string pointingtype { get; set; } = "";
        public string powermanagementcapabilities { get; set; } = "";
        public string powermanagementsupported { get; set; } = "";
        public string quadspeedthreshold { get; set; } = "";
        public string resolution { get; set; } = "";
        public string samplerate { get; set; } = "";
        public string status { get; set; } = "";
        public string statusinfo { get; set; } = "";
        public string synch { get; set; } = "";
        public string systemcreationclassname { get; set; } = "";
        public string systemname { get; set; } = "";
    }

}
