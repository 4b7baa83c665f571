// model class CredentialsList for json object returned from the wormholeservice api

using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    /// <summary>
    /// One flat type holds fields for several credential kinds at once: user name and password,
    /// SNMP protocol, passphrases and community string, SSH key and passphrase, access key pairs
    /// with regions, and client, tenant and subscription identifiers. Groups that do not apply
    /// simply stay null.
    /// </summary>
    public class CredentialsList
    {
        public string type { get; set; }
        public int id { get; set; }
        public int updatedById { get; set; }
        public long updatedTime { get; set; }
        public int createdById { get; set; }
        public long createdTime { get; set; }
        public bool removed { get; set; }
        public bool inActive { get; set; }
        public bool updatebleOob { get; set; }
        public bool deleteableOob { get; set; }
        public string discoveryType { get; set; }
        public string userName { get; set; }
        public string password { get; set; }
        public string name { get; set; }
        /// <summary>
        /// port is a string here, not a number.
        /// </summary>
        public string port { get; set; }
        public string authenticationProtocol { get; set; }
        public string securityLevel { get; set; }
        public string authPassphrase { get; set; }
        public string privacyPassphrase { get; set; }
        public string communityString { get; set; }
        public string authType { get; set; }
        public string sshKey { get; set; }
        public string sshPassphrase { get; set; }
        public string accessKeyID { get; set; }
        public string secretKeyID { get; set; }
        /// <summary>
        /// regions has no initialiser and stays null until assigned.
        /// </summary>
        public List<string> regions { get; set; }
        public string clientId { get; set; }
        public string clientSecret { get; set; }
        public string subscriptionId { get; set; }
        public string tenantId { get; set; }
        public string accessToken { get; set; }
        
    }
}
