/*
 * Describes one machine for a remote operation: platform, OS, architecture, credential type and
 * login details, and an Errors list created empty so callers can append without a null check.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    internal class MachineDetail
    {
        public string Platform { get; internal set; }
        internal string OSName { get; set; }
        internal string Architecture { get; set; }
        internal string CredentialType { get; set; }
        internal string UserName { get; set; }
        internal string DomainName { get; set; }
        internal string Password { get; set; }
        internal List<string> Errors { get; set; } = new List<string>();

    }

}
