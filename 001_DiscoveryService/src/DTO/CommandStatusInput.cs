/*
 * State of a command's work, with a variant that also carries a result string.
 */
namespace DiscoveryService.DTO
{
    public class CommandStatusInput
    {
        // Work State
        public string state { get; set; }
    }

    public class CommandStatusInputWithResult
    {
        // Work State
        public string state { get; set; }

        public string result { get; set; }
    }
}
