/*
 * Holds one share record as string properties, and the Win32_Share list lets an instance wrap
 * several records. Strings default to empty and the list to null.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class Win32Share
    {
        public List<Win32Share> Win32_Share { get; set; }
        public string caption { get; set; } = "";
        public string description { get; set; } = "";
        public string installdate { get; set; } = "";
        public string status { get; set; } = "";
        public string accessmask { get; set; } = "";
        public string allowmaximum { get; set; } = "";
        public string maximumallowed { get; set; } = "";
        public string name { get; set; } = "";
        public string path { get; set; } = "";
        public string type { get; set; } = "";
    }

}
