/*
 * Relays public endpoints through AgentRestService: an agent build XML download returned as raw
 * bytes, a local liveness ping, and a ping of the upstream server.
 */
using DiscoveryService.Services;
using Microsoft.AspNetCore.Http.Headers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using RestSharp;
using System.Text.Json;
using System.Threading.Tasks;

namespace DiscoveryService.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class PublicController : ControllerBase
    {
        private AgentRestService _agentRestService;
        public PublicController(AgentRestService agentRestService)
        {
            _agentRestService = agentRestService;
        }

        [HttpGet("agentbuildautomation/downloadxml")]
        public async Task<IActionResult> DownloadXML([FromHeader] HeaderData data)
        {
            try
            {
                var filebytes = await _agentRestService.DownloadAgentBuild(data.AuthorizationToken, "/public/agentbuildautomation/downloadxml");
                // Only a non-empty byte array is returned as an octet-stream file; an empty result
                // becomes a 500 with a text message.
                if (filebytes.Length > 0)
                    return File(filebytes, "application/octet-stream");
                else
                    return StatusCode(500, "Error while downloading file.");
            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, ex.Message);
            }
        }
        [HttpGet("ping")]
        public IActionResult Get()
        {
            return Ok("Poller Api is working!");
        }

        [HttpGet("ping/server")]
        public async Task<IActionResult> CheckServer()
        {
            // The literal "public" goes where other calls pass a token. The upstream body is
            // returned as a raw string rather than parsed JSON, and nothing here catches
            // HttpRequestException.
            var response = await _agentRestService.ExecuteGetRequestR("public", $"/public/ping", "");
            return StatusCode((int)response.StatusCode, string.IsNullOrEmpty(response?.Content) ? null : response?.Content);
        }
    }
}
