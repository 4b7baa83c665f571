/*
 * Relays RDP calls through AgentRestService using the token from HeaderData. Most actions return
 * the upstream status with the body parsed as JSON. Refresh also injects a proxy field taken from
 * Shared.RDPProxy. Recording uploads push a buffered webm file upstream, and DownloadRDPAgent
 * returns the agent build as raw bytes.
 */
using DiscoveryService.Services;
using Microsoft.AspNetCore.Mvc;
using RestSharp;
using System.Text.Json;
using System.Threading.Tasks;

namespace DiscoveryService.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class RdpController : ControllerBase
    {
        private AgentRestService _agentRestService;

        public RdpController(AgentRestService agentRestService)
        {
            _agentRestService = agentRestService;
        }

        [HttpPost("refresh")]
        public async Task<IActionResult> Refresh(JsonElement payload, [FromHeader] HeaderData data)
        {
            var jsonpayload = Utils.JsonUtil.GetJsonWithPollerId(payload);
            var response = await _agentRestService.ExecutePostRequestR(data.AuthorizationToken, "/rdp/refresh", jsonpayload);

            // Refresh round-trips the upstream JSON through a Dictionary<string, object> so a
            // proxy key can be added: {"a":1} comes back as {"a":1,"proxy":...}.
            var jsonContent = string.IsNullOrEmpty(response?.Content) ? (JsonElement?)null
           : JsonDocument.Parse(response?.Content).RootElement;

            var jsonString = JsonSerializer.Serialize(jsonContent);
            // A JSON array or scalar cannot deserialize into a dictionary and throws. An empty
            // body serializes to null and gives a null dict, so the Add below is skipped.
            var dict = JsonSerializer.Deserialize<Dictionary<string, object>>(jsonString);
            // Dictionary.Add throws if the upstream body already has a proxy key.
            dict?.Add("proxy", Shared.RDPProxy);
            var updatedJson = JsonSerializer.Serialize(dict);
            var updatedJsonContent = JsonDocument.Parse(updatedJson).RootElement;
            // Empty upstream content still yields a null body with the upstream status.
            return StatusCode((int)response.StatusCode, string.IsNullOrEmpty(response?.Content) ? null : updatedJsonContent);
        }

        [HttpPost("store/recordings/{agentid}/{sessionid}")]
        public async Task<IActionResult> SendRecordedSession(int agentid, string sessionid, [FromHeader] HeaderData data)
        {
            // Reading Request.Form requires a form-encoded body, and only the first file is used.
            var file = Request.Form.Files.FirstOrDefault();
            if (file == null)
                return BadRequest("Missing file in request");
            // The content type must equal video/webm exactly, so video/webm;codecs=vp9 is
            // rejected.
            if (file.ContentType != "video/webm")
                return BadRequest("Invalid file type. Expected video/webm");
            byte[] filebytes;
            // The whole recording is buffered in memory before it is sent upstream.
            using (var ms = new MemoryStream())
            {
                file.CopyTo(ms);
                filebytes = ms.ToArray();
            }
            var response = await _agentRestService.UploadFileToServer(data.AuthorizationToken, $"/rdp/store/recordings/{agentid}/{sessionid}", file.FileName, filebytes);
            // The result of UploadFileToServer is wrapped in a 200, so the upstream status is not
            // passed back here.
            return Ok(response);
        }
        [HttpGet("configuration")]
        public async Task<IActionResult> GetRDPConfig([FromHeader] HeaderData data)
        {
            var response = await _agentRestService.ExecuteGetRequestR(data.AuthorizationToken, "/rdp/configuration");
            return StatusCode((int)response.StatusCode, string.IsNullOrEmpty(response?.Content) ? null : JsonDocument.Parse(response?.Content).RootElement);
        }

        [HttpGet("stun/configuration")]
        public async Task<IActionResult> GetMeshConfig([FromHeader] HeaderData data)
        {
            var response = await _agentRestService.ExecuteGetRequestR(data.AuthorizationToken, "/rdp/stun/configuration");
            return StatusCode((int)response.StatusCode, string.IsNullOrEmpty(response?.Content) ? null : JsonDocument.Parse(response?.Content).RootElement);
        }
        [HttpPost("sessiondetails/create")]
        public async Task<IActionResult> SendSessionDetails(JsonElement payload, [FromHeader] HeaderData data)
        {
            var jsonpayload = Utils.JsonUtil.GetJsonWithPollerId(payload);
            var response = await _agentRestService.ExecutePostRequestR(data.AuthorizationToken, "/rdp/sessiondetails/create", jsonpayload);
            return StatusCode((int)response.StatusCode, string.IsNullOrEmpty(response?.Content) ? null : JsonDocument.Parse(response?.Content).RootElement);
        }

        [HttpGet("download/{agentId}")]
        public async Task<IActionResult> DownloadRDPAgent(int agentId, [FromHeader] HeaderData data)
        {
            try
            {
                var filebytes = await _agentRestService.DownloadAgentBuild(data.AuthorizationToken, $"/rdp/download/{agentId}");
                // Empty bytes give a 501 here, while the public XML download gives a 500.
                if (filebytes.Length > 0)
                    return File(filebytes, "application/octet-stream");
                else
                    return StatusCode(501, "Error while downloading file.");
            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, ex.Message);
            }
        }

        [HttpGet("mesh/configuration")]
        public async Task<IActionResult> GetMeshConfiguration([FromHeader] HeaderData data)
        {
            try
            {
                var response = await _agentRestService.ExecuteGetRequestR(data.AuthorizationToken, "/rdp/mesh/configuration");
                return StatusCode((int)response.StatusCode, string.IsNullOrEmpty(response?.Content) ? null : JsonDocument.Parse(response?.Content).RootElement);
            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, ex.Message);
            }
        }
    }
}
