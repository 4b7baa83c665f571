/*
 * Registry query description that takes the JSON keys class, path, props and query; key and
 * scanprops keep their own names.
 */
using Newtonsoft.Json;

namespace DiscoveryService.DTO
{
    public class clsreg
    {
        [JsonProperty(PropertyName = "class")]
        public string regclass { get; set; }

        [JsonProperty(PropertyName = "path")]
        public string path { get; set; }


        public string key { get; set; }

        [JsonProperty(PropertyName = "props")]
        public string regprops { get; set; }


        public string scanprops { get; set; }

        /// <summary>
        /// _query is private and write-only, so a JSON query value is stored into path; if both
        /// path and query appear, the later one in the input wins.
        /// </summary>
        [JsonProperty(PropertyName = "query")]
        private string _query { set { path = value; } }
    }
}
