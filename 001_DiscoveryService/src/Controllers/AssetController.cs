/*
 * Relays agents' asset-related JSON to another service through AgentRestService and mirrors the
 * reply back. Each action turns the request body into a string with GetJsonWithPollerId and sends
 * it, with the caller's Authorization header value, to the matching path under /asset. It then
 * returns the status code of that call. A non-empty reply body is parsed and returned as JSON,
 * while an empty one yields a null value with the same status. The controller holds no state
 * beyond the injected service.
 */
using DiscoveryService.Services;
using DiscoveryService.Utils;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace DiscoveryService.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class AssetController : ControllerBase
    {
        /// <summary>
        /// Supplied by dependency injection; every action sends its call through this one instance.
        /// </summary>
        private AgentRestService _agentRestService;
        public AssetController(AgentRestService agentRestService)
        {
            _agentRestService = agentRestService;
        }

       [HttpPost("agent/discoveredData")]
        public async Task<IActionResult> DiscoveredData(JsonElement payload, [FromHeader] HeaderData data)
        {
            string json = payload.GetJsonWithPollerId();
            var response = await _agentRestService.ExecutePostRequestR(data.AuthorizationToken, "/asset/agent/discoveredData", json);
            // The empty check keeps JsonDocument.Parse from seeing an empty string, which it
            // rejects. A body that is not valid JSON still makes Parse throw, and this action does
            // not catch that.
            JsonElement? jsonResponse = !String.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content).RootElement : null;
            return StatusCode((int)response.StatusCode, jsonResponse);
        }

        /*
        * PATCH to update Wake-on-LAN status
        */
            [HttpPatch("wolhistory/{wolhistoryid}")]
            public async Task<IActionResult> UpdateWolStatus(int wolhistoryid, JsonElement payload, [FromHeader] HeaderData data)
            {
                string json = payload.GetJsonWithPollerId();
                var response = await _agentRestService.ExecutePatchRequestR(data.AuthorizationToken, $"/asset/wolhistory/{wolhistoryid}", json);
                JsonElement? jsonResponse = !String.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content).RootElement : null;
                return StatusCode((int)response.StatusCode, jsonResponse);
            }


        [HttpPost("agent/usbeventnotification")]
        public async Task<IActionResult> SendUSBEventNotifications(JsonElement payload, [FromHeader] HeaderData data)
        {
            string json = payload.GetJsonWithPollerId();
            var response = await _agentRestService.ExecutePostRequestR(data.AuthorizationToken, "/asset/agent/usbeventnotification", json);
            JsonElement? jsonResponse = !String.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content).RootElement : null;
            return StatusCode((int)response.StatusCode, jsonResponse);
        }

        [HttpPost("geohistory/agent/{agentID}")]
        public async Task<IActionResult> SendLocationData(int agentID, JsonElement payload, [FromHeader] HeaderData data)
        {
            string json = payload.GetJsonWithPollerId();
            var response = await _agentRestService.ExecutePostRequestR(data.AuthorizationToken, $"/asset/geohistory/agent/{agentID}", json);
            JsonElement? jsonResponse = !String.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content).RootElement : null;           
            return StatusCode((int)response.StatusCode, jsonResponse);
        }

        /// <summary>
        /// The local route segment and the outgoing path share the same spelling, so changing one
        /// without the other breaks the relay.
        /// </summary>
        [HttpPost("agent/assetusagedateails")]
        public async Task<IActionResult> SendAssetUsageData(JsonElement payload, [FromHeader] HeaderData data)
        {
            string json = payload.GetJsonWithPollerId();
            var response = await _agentRestService.ExecutePostRequestR(data.AuthorizationToken, "/asset/agent/assetusagedateails", json);
            JsonElement? jsonResponse = !String.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content).RootElement : null;
            return StatusCode((int)response.StatusCode, jsonResponse);
        }


    }
}
