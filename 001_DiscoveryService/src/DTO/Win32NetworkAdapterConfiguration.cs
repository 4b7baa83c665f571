/*
 * Holds one network-configuration record as string properties that default to empty strings, with
 * a trailing list property that lets the same type wrap several configurations. Addressing, DHCP,
 * DNS, WINS, IPX and TCP settings all share one flat shape and one type, text. Members whose names
 * suggest several values, such as addresses and server lists, are each a single string, so any
 * splitting is left to the consumer.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class Win32NetworkAdapterConfiguration
    {
        public string caption { get; set; } = "";

        public string description { get; set; } = "";

        
        public string settingid { get; set; } = "";

        
        public string arpalwayssourceroute { get; set; } = "";

        
        public string arpuseethersnap { get; set; } = "";

        
        public string databasepath { get; set; } = "";

        
        public string deadgwdetectenabled { get; set; } = "";

        
        /// <summary>
        /// Missingprops has a similarly named defaultgateway member, but that one starts null
        /// rather than empty.
        /// </summary>
        public string defaultipgateway { get; set; } = "";

        
        public string defaulttos { get; set; } = "";

        
        public string defaultttl { get; set; } = "";

        
        public string dhcpenabled { get; set; } = "";

        
        /// <summary>
        /// Lease times are strings, so comparing when a lease was obtained against when it expires
        /// requires parsing both into date values first.
        /// </summary>
        public string dhcpleaseexpires { get; set; } = "";

        
        public string dhcpleaseobtained { get; set; } = "";

        
        public string dhcpserver { get; set; } = "";

        
        public string dnsdomain { get; set; } = "";

        
        public string dnsdomainsuffixsearchorder { get; set; } = "";

        
        public string dnsenabledforwinsresolution { get; set; } = "";

        
        public string dnshostname { get; set; } = "";

        
        public string dnsserversearchorder { get; set; } = "";

        
        public string domaindnsregistrationenabled { get; set; } = "";

        
        public string forwardbuffermemory { get; set; } = "";

        
        public string fulldnsregistrationenabled { get; set; } = "";

        
        public string gatewaycostmetric { get; set; } = "";

        
        public string igmplevel { get; set; } = "";

        
        /// <summary>
        /// Index and interfaceindex are text, as in Win32NetworkAdapter, so a join on them must
        /// compare like with like.
        /// </summary>
        public string index { get; set; } = "";

        
        public string interfaceindex { get; set; } = "";

        
        /// <summary>
        /// ipaddress and ipsubnet share their names with Missingprops members. Here they default to
        /// "" while there they start null, so code copying between them sees different empty
        /// states.
        /// </summary>
        public string ipaddress { get; set; } = "";

        
        public string ipconnectionmetric { get; set; } = "";

        
        public string ipenabled { get; set; } = "";

        
        public string ipfiltersecurityenabled { get; set; } = "";

        
        public string ipportsecurityenabled { get; set; } = "";

        
        public string ipsecpermitipprotocols { get; set; } = "";

        
        public string ipsecpermittcpports { get; set; } = "";

        
        public string ipsecpermitudpports { get; set; } = "";

        
        public string ipsubnet { get; set; } = "";

        
        public string ipusezerobroadcast { get; set; } = "";

        
        public string ipxaddress { get; set; } = "";

        
        public string ipxenabled { get; set; } = "";

        
        public string ipxframetype { get; set; } = "";

        
        public string ipxmediatype { get; set; } = "";

        
        public string ipxnetworknumber { get; set; } = "";

        
        public string ipxvirtualnetnumber { get; set; } = "";

        
        public string keepaliveinterval { get; set; } = "";

        
        public string keepalivetime { get; set; } = "";

        
        public string macaddress { get; set; } = "";

        
        /// <summary>
        /// MTU and TCP window size are text, so parse them before any arithmetic and treat the
        /// empty default as absent.
        /// </summary>
        public string mtu { get; set; } = "";

        
        public string numforwardpackets { get; set; } = "";

        
        public string pmtubhdetectenabled { get; set; } = "";

        
        public string pmtudiscoveryenabled { get; set; } = "";

        
        public string servicename { get; set; } = "";

        
        public string tcpipnetbiosoptions { get; set; } = "";

        
        public string tcpmaxconnectretransmissions { get; set; } = "";

        
        public string tcpmaxdataretransmissions { get; set; } = "";

        
        public string tcpnumconnections { get; set; } = "";

        
        public string tcpuserfc1122urgentpointer { get; set; } = "";

        
        public string tcpwindowsize { get; set; } = "";

        
        public string winsenablelmhostslookup { get; set; } = "";

        
        public string winshostlookupfile { get; set; } = "";

        
        public string winsprimaryserver { get; set; } = "";

        
        public string winsscopeid { get; set; } = "";

        
        public string winssecondaryserver { get; set; } = "";
        /// <summary>
        /// The only member without an initializer; it is null until assigned.
        /// </summary>
        public List<Win32NetworkAdapterConfiguration> Win32_NetworkAdapterConfiguration { get; set; }
    }
}
