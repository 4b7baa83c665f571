/*
 * Poller configuration record: its id, who updated it and when, and the refresh cycle.
 */
namespace DiscoveryService.DTO
{
    public class PollerConfigData
    {
        public int id { get; set; }
        public int updatedById { get; set; }
        public long updatedTime { get; set; }
        public int refreshCycle { get; set; }
    }
}
