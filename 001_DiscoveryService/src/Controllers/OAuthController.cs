/*
 * Offers a GET that returns a fixed message, plus a token endpoint. The token endpoint passes the
 * request headers and form fields, together with the configured server URL, to
 * AgentRestService.GetToken.
 */
using DiscoveryService.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using RestSharp;
using System.Text.Json;

namespace DiscoveryService.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class OAuthController : ControllerBase
    {
        private AgentRestService _agentRestService;
        public OAuthController(AgentRestService agentRestService)
        {
            _agentRestService = agentRestService;
        }
        [HttpGet]
        public IActionResult Get() {
            return Ok("Api is working!");
        }

        [HttpPost("token")]
        public IActionResult Token([FromHeader] HeaderData hdata, [FromForm] TokenRequest tokendata)
        {
            Shared.Logger?.Info("Called Auth token API from agent.");
            Shared.Logger?.Info("Grant type " + tokendata?.GrantType + ".");
            // GetToken is called synchronously, so the request thread waits for the backend reply.
            var response = _agentRestService.GetToken(Shared.Configuration.ServerURL, hdata, tokendata);
            // The reply content is returned as a raw string without parsing, unlike the other
            // controllers' JSON relays.
            return StatusCode((int)response.StatusCode, response.Content);
        }
    }
}
