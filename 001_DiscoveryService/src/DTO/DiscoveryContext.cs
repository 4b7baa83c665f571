/*
 * Per-target discovery settings, with Newtonsoft attributes giving several properties dotted JSON
 * names. The parameterless constructor leaves everything unset apart from the two metrics
 * dictionaries. The other constructor reads the network, uuid and networkId from a
 * DiscoveryRequest's CommandTarget and stamps Shared.PollerId. It decrypts the network password
 * into both credential and password, copies the user, port, database and domain settings, and maps
 * the authentication type to the string "true" or "false".
 */
using DiscoveryService.Extensions;
using DiscoveryService.Utils;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public  class DiscoveryContext
    {
        [JsonProperty(PropertyName = "discovery.type")]
        public string DiscoveryType { get; set; }

        private const string AUTHENTICATION_TYPE = "windows_authentication";
        private const string TRUE = "true";
        private const string FALSE = "false";

        public List<LinuxCommand> commands;
        public string osName;

        [JsonProperty(PropertyName = "object.ip")]
        public string ObjectIp { get; set; }

        [JsonProperty(PropertyName = "object.category")]
        public string ObjectCategory { get; set; }

        [JsonProperty(PropertyName = "user.name")]
        public string UserName { get; set; }

        /// <summary>
        /// username duplicates UserName under its own JSON name, so a serialised object carries
        /// both user.name and username; the request constructor sets both from network.username.
        /// </summary>
        public string username { get; set; }
        public object port { get; set; }
        public string credential { get; set; }
        public string password { get; set; }

        [JsonProperty(PropertyName = "domain.name")]
        public string domainName { get; set; }

        [JsonProperty(PropertyName = "windows.authentication")]
        public string windowsAuthentication { get; set; }

        public string dbname { get; set; }
        public List<Wmi> classes { get; set; }
        public List<Reg> regclasses { get; set; }

        /// <summary>
        /// ScalarMetrics and TabularMetrics start as empty dictionaries rather than null, so
        /// callers can add entries to them directly.
        /// </summary>
        [JsonProperty(PropertyName = "scalar.metrics")]
        public Dictionary<string, string> ScalarMetrics { get; set; } = new Dictionary<string, string>();

        [JsonProperty(PropertyName = "tabular.metrics")]
        public Dictionary<string, Dictionary<string, string>> TabularMetrics { get; set; } = new Dictionary<string, Dictionary<string, string>>();
        
        [JsonProperty(PropertyName = "discovery.credential.profiles")]
        public List<DiscoveryCredentialProfile> DiscoveryCredentialProfiles { get; set; }

        /// <summary>
        /// uuid, networkId and pollerId have internal setters, so code outside this assembly can
        /// read them but not assign them.
        /// </summary>
        public string uuid { get; internal set; }
        public int? networkId { get; internal set; }
        public int pollerId { get; internal set; }
        public bool? scanLinuxSoftwareData { get; set; }
        public bool? enableVMDiscoveryOnHyperV { get; set; }
        public string snmpVer { get; set; }

        [JsonProperty(PropertyName = "snmp.security.user.name")]
        public string SnmpSecurityUserName { get; set; }

        [JsonProperty(PropertyName = "snmp.security.level")]
        public string SnmpSecurityLevel { get; set; }

        [JsonProperty(PropertyName = "snmp.authentication.protocol")]
        public string SnmpAuthenticationProtocol { get; set; }

        [JsonProperty(PropertyName = "snmp.authentication.password")]
        public string SnmpAuthenticationPassword { get; set; }

        public DiscoveryContext() { }

        /// <summary>
        /// Expects discoveryRequest.CommandTarget and its network to be non-null; both are
        /// dereferenced without checks.
        /// </summary>
        public DiscoveryContext(DiscoveryRequest discoveryRequest)
        {
            var network = discoveryRequest.CommandTarget.network;
            uuid = discoveryRequest.CommandTarget.uuid;
            networkId = discoveryRequest.CommandTarget.networkId;
            pollerId = Shared.PollerId;

            // Decryption runs only when IsNotEmpty accepts the stored password; otherwise
            // credential and password stay null.
            if (network.password.IsNotEmpty())
            {
                // The same ciphertext is decrypted once for each field, so both end up holding the
                // same plaintext.
                credential = CryptoUtil.DecryptStringAES(network.password);
                password = CryptoUtil.DecryptStringAES(network.password);
            }

            UserName = network.username;
            username = network.username;
            port = network.port;
            dbname = network.dbName;
            domainName = network.domainName;


            // Exact, case-sensitive comparison: "windows_authentication" gives "true", and any
            // other value gives "false", including null or "Windows_Authentication".
            windowsAuthentication = network.authenticationType == AUTHENTICATION_TYPE ? TRUE : FALSE;
        }

    }
}
