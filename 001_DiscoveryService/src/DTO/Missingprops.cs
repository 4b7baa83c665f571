/*
 * Holds four address and maker strings; none is initialized, so each starts null.
 */
namespace DiscoveryService.DTO
{
    public class Missingprops
    {
        

        public string defaultgateway { get; set; }
        public string ipaddress { get; set; }
        public string ipsubnet { get; set; }
        public string manufacturename { get; set; }

       
       
    }
}
