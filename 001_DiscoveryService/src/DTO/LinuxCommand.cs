/*
 * A LinuxCommand names a group of Ssh entries, each carrying class, query, user and timeout
 * strings.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{

    public class LinuxCommand
    {
        public string name { get; set; }
        public List<Ssh> ssh { get; set; }
    }

    public class Ssh
    {
        public string  @class { get; set; }
        public string query { get; set; }
        public string user { get; set; }
        public string timeout { get; set; }
    }
}
