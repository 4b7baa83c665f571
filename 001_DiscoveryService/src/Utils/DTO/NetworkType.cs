/*
 * Holds the network kinds as string constants. Each value is lower case, with words joined by
 * underscores.
 */
using System;

namespace DiscoveryService.Utils.DTO
{
    class NetworkType
    {
        internal const String DOMAIN_NETWORK = "domain_network";
        internal const String SCCM_NETWORK = "sccm_network";
        internal const String CLOUD_NETWORK = "cloud_network";
        internal const String CHROME_OS_NETWORK = "chrome_os_network";
    }
}
