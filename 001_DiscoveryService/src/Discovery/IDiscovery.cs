/*
 * Contract that turns a discovery request into discovered data to send.
 */
using DiscoveryService.DTO;

namespace DiscoveryService.Discovery
{
    internal interface IDiscovery
    {
        public DiscoveredDataToSend DiscoverAssets(DiscoveryRequest discoveryRequest);
    }
}
