/*
 * Holds one product-identity record as string properties defaulting to empty, plus an
 * uninitialized list property that lets the type wrap several records; uuid and identifyingnumber
 * read as "" when unset.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class Win32ComputerSystemProduct
    {
        public string caption { get; set; } = "";

        public string description { get; set; } = "";

        
        public string identifyingnumber { get; set; } = "";

        
        public string name { get; set; } = "";

        
        public string skunumber { get; set; } = "";

        
        public string vendor { get; set; } = "";

        
        public string version { get; set; } = "";

        public string uuid { get; set; } = "";
        public List<Win32ComputerSystemProduct> Win32_ComputerSystemProduct { get; set; }
    }
}
