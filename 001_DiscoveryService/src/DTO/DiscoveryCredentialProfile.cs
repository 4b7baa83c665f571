/*
 * Credential profile whose Newtonsoft attributes map several properties to dotted JSON names such
 * as object.ip, ssh.key and snmp.security.level, while the rest keep their own names. Like
 * CredentialsList, it gathers fields for several credential kinds in one flat type and has no
 * logic.
 */
using DiscoveryService.Extensions;
using DiscoveryService.Utils;
using Newtonsoft.Json;
using System.Collections.Generic;


namespace DiscoveryService.DTO
{
    public class DiscoveryCredentialProfile
    {
        public int id { get; set; }
        [JsonProperty(PropertyName = "object.ip")]
        public string ObjectIp { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        /// <summary>
        /// port is a string here, while DiscoveryContext holds port as object.
        /// </summary>
        public string port { get; set; }
        public string snmpVer { get; set; }
        [JsonProperty(PropertyName = "snmp.security.user.name")]
        public string SnmpSecurityUserName { get; set; }
        [JsonProperty(PropertyName = "snmp.security.level")]
        public string SnmpSecurityLevel { get; set; }
        [JsonProperty(PropertyName = "snmp.authentication.protocol")]
        public string SnmpAuthenticationProtocol { get; set; }
        [JsonProperty(PropertyName = "snmp.authentication.password")]
        public string SnmpAuthenticationPassword { get; set; }
        public string privacyPassphrase { get; set; }
        public string communityString { get; set; }
        [JsonProperty(PropertyName = "discovery.type")]
        public string DiscoveryType { get; set; }
        [JsonProperty(PropertyName = "ssh.authType")]
        public string authType { get; set; }
        [JsonProperty(PropertyName = "ssh.key")]
        public string sshKey { get; set; }
        /// <summary>
        /// sshPassphrase maps to the plain JSON name passphrase, not to an ssh.-prefixed one like
        /// its neighbours.
        /// </summary>
        [JsonProperty(PropertyName = "passphrase")]
        public string sshPassphrase { get; set; }
        /// <summary>
        /// isPoller has an internal setter, so only this assembly can assign it.
        /// </summary>
        public bool isPoller { get; internal set; }
        //------------------
        // AWS Credentials
        //------------------
        public string accessKeyID { get; set; }
        public string secretKeyID { get; set; }
        /// <summary>
        /// regions has no initialiser and stays null until assigned.
        /// </summary>
        public List<string>regions { get; set; }

        //Azure Creds
        public string clientId { get; set; }
        public string clientSecret { get; set; }
        public string subscriptionId { get; set; }
        public string tenantId { get; set; }
        public string accessToken { get; set; }
    }
}
