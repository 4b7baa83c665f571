/*
 * Three strings: an OS name, a username and a password.
 */
namespace DiscoveryService.DTO
{
    public class SSHResultData
    {
        public string osname { get; set; }
        public string username { get; set; }
        public string password { get; set; }
    }
}
