/*
 * Error payload fields; ErrorCode binds to the dotted JSON key "error.code".
 */
namespace DiscoveryService.DTO
{
    public class Error
    {
        public string error { get; set; }
        [Newtonsoft.Json.JsonProperty("error.code")]
        public string ErrorCode { get; set; }
        public string message { get; set; }

           
    }

    
}
