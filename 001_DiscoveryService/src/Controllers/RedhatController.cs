/*
 * Relays Red Hat calls through AgentRestService: a sync-completed notice whose upstream status and
 * JSON body are mirrored, and a certificate upload for one agent.
 */
using DiscoveryService.AgentDTOs;
using DiscoveryService.Services;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.FileProviders;
using RestSharp;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace DiscoveryService.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class RedhatController : ControllerBase
    {
        private AgentRestService _agentRestService;
        public RedhatController(AgentRestService agentRestService)
        {
            _agentRestService = agentRestService;
        }
        [HttpPost("sync/completed")]
        public async Task<IActionResult> SyncCompleted(RefreshRequestPayload payload, [FromHeader] HeaderData data)
        {
            // The typed RefreshRequestPayload is forwarded as bound, without the
            // GetJsonWithPollerId step that the JsonElement endpoints use.
            var response = await _agentRestService.ExecutePostRequestR(data.AuthorizationToken, "/redhat/sync/completed", payload);
            return StatusCode((int)response.StatusCode, string.IsNullOrEmpty(response?.Content) ? null : JsonDocument.Parse(response?.Content).RootElement);
        }

        [HttpPost("upload/crts/{agentid}")]
        public async Task<IActionResult> UploadCertToServer(int agentid, [FromHeader] HeaderData data)
        {
            // The first form file is taken with any content type, unlike RDP recordings. It is
            // buffered whole in memory, and the relay result is wrapped in a 200.
            var file = Request.Form.Files.FirstOrDefault();
            if (file == null)
                return BadRequest("Missing file in request");
            byte[] filebytes;
            using (var ms = new MemoryStream())
            {
                file.CopyTo(ms);
                filebytes = ms.ToArray();
            }
            var response = await _agentRestService.UploadFileToServer(data.AuthorizationToken, $"/redhat/upload/crts/{agentid}", file.FileName, filebytes);
            return Ok(response);
        }
    }
}
