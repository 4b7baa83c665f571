/*
 * Holds batching settings. BATCH_SIZE is a static field that can change at runtime, while
 * START_POSITION is a constant whose value of 0 is compiled into every caller.
 */
namespace DiscoveryService.Utils
{
    class BatchConfig
    {
        internal static int BATCH_SIZE = 8;
        internal const int START_POSITION = 0;
    }
}
