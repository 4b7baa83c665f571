/*
 * Forwards a PATCH for one RDP agent to /rdpagent/{AgentID} upstream, sending the body as rebuilt
 * by GetJsonWithPollerId with the header token, and mirrors the upstream status and JSON body.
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
    public class RdpAgentController : ControllerBase
    {
        private AgentRestService _agentRestService;

        public RdpAgentController(AgentRestService agentRestService)
        {
            _agentRestService = agentRestService;
        }

        [HttpPatch("{AgentID}")]
        public async Task<IActionResult> PatchDataToServer(int AgentID, JsonElement payload, [FromHeader] HeaderData data)
        {
            var jsonpayload = Utils.JsonUtil.GetJsonWithPollerId(payload);
            // There is no try block here, so an HttpRequestException from the relay propagates to
            // the framework.
            var response = await _agentRestService.ExecutePatchRequestR(data.AuthorizationToken, $"/rdpagent/{AgentID}", jsonpayload);
            return StatusCode((int)response.StatusCode, string.IsNullOrEmpty(response?.Content) ? null : JsonDocument.Parse(response?.Content).RootElement);
        }

       

    }
}
