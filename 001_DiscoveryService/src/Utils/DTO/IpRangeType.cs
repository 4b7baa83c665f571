/*
 * Holds the three ways an IP range can be specified, as fixed strings.
 */
using System;

namespace DiscoveryService.Utils.DTO
{
    class IpRangeType
    {
        internal const String SPECIFIC_RANGE = "specific_range";
        internal const String COMMA_SEPARATED_IPS = "comma_separated_ips";
        internal const String ENTIRE_NETWORK = "entire_network";
    }
}
