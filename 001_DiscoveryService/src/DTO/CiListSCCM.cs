/*
 * One configuration item from an SCCM listing, held in SCCMRoot.ciList. componentsData is an
 * object, so any JSON shape can be carried in it.
 */
namespace DiscoveryService.DTO
{
    public class CiListSCCM
    {
        public string chasisType { get; set; }
        public object componentsData { get; set; }
        public string domainName { get; set; }
        public string hostName { get; set; }
        public string ipAddress { get; set; }
        public string macAddress { get; set; }
        public string resourceId { get; set; }
        public bool sccmci { get; set; }
        public string type { get; set; }
        public string uuid { get; set; }
    }
}
