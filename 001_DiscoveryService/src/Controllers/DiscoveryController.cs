/*
 * Serves discovery agents by relaying some requests to a backend and serving executable files from
 * a local store when it can. Version details, agent context and the eligible classification and
 * workflow lists go to the backend with the caller's token, and the reply status and JSON come
 * back. Go runtime and pattern-executor files are first looked up in LocalFileStoreService. Only
 * when none is found are they fetched with DownloadFileFromServer, and the bytes are then handed
 * to the store's update methods so later requests can be served locally. Before the executor
 * lookup, the backend's version details are queried for the expected checksum. A reset endpoint
 * clears cached version details for an OS and architecture key.
 */
using DiscoveryService.Services;
using DiscoveryService.Utils;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using RestSharp;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

namespace DiscoveryService.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class DiscoveryController : ControllerBase
    {
        private AgentRestService _agentRestService;
        private LocalFileStoreService _localFileStore;
        public DiscoveryController(AgentRestService agentRestService, LocalFileStoreService local_store)
        {
            _agentRestService = agentRestService;
            _localFileStore = local_store;
        }
        [HttpGet("go-executor/version-details/{OS}/{Arch}")]
        public async Task<IActionResult> GetversionDetails(string OS, string Arch, [FromHeader] HeaderData data, [FromQuery] string? agentId)
        {
            // With OS "linux", Arch "amd64" and agentId "17", the query becomes
            // "discovery/go-executor/version-details/linux/amd64?agentId=17". Without agentId the
            // query string is left off.
            string query = string.IsNullOrEmpty(agentId)
            ? "discovery/go-executor/version-details/" + OS + "/" + Arch
            : $"discovery/go-executor/version-details/{OS}/{Arch}?agentId={agentId}";
            var response = await _agentRestService.ExecuteGetRequestR(data.AuthorizationToken, query);

            // An empty body is returned as a null value with the backend's status, because
            // JsonDocument.Parse rejects an empty string.
            if (string.IsNullOrEmpty(response?.Content))
            {
	            return StatusCode((int)response.StatusCode, null);
            }

            JsonElement jsonResponse = JsonDocument.Parse(response?.Content).RootElement;

            return StatusCode((int)response.StatusCode, jsonResponse);
        }

        [HttpGet("download/go-runtime/{OS}/{arch}")]
        public async Task<IActionResult> DownloadGoRuntime(string OS, string arch, [FromHeader] HeaderData data)
        {

            try
            {
                // Only the first entry of the returned list is served, so when several runtimes
                // match, the store's ordering decides which one is used.
                var GoRuntimes = _localFileStore.GoRuntimes(OS,arch);
                if (GoRuntimes.Count > 0)
                {
                    // The whole file is read into memory before sending, unlike the executor
                    // action, which streams from disk.
                    byte[] file_bytes = System.IO.File.ReadAllBytes(GoRuntimes[0].FilePath);
                    return File(file_bytes, "application/octet-stream", "\"" + Path.GetFileName(GoRuntimes[0].FilePath) + "\"");
                }
                else
                {                   
                    var response = await _agentRestService.DownloadFileFromServer(data.AuthorizationToken, "/discovery/download/go-runtime/"+OS+"/"+arch);

                    // The file name for both storing and the response comes from
                    // Content-Disposition, so a reply without that header, or with no bytes, ends
                    // in 501.
                    if (response.RawBytes.Length > 0 && response.Headers.Any(header => header.Name == "Content-Disposition"))
                    {
                        // Only the first Content-Disposition header is used. FileName keeps any
                        // quotes from the header, so for attachment; filename="rt.tar.gz" it is
                        // "\"rt.tar.gz\"". The quotes are stripped before storing, and the value
                        // is passed unchanged as the download name.
                        string headerValue = System.Convert.ToString(response.Headers.Where(header => header.Name == "Content-Disposition").FirstOrDefault().Value);
                        ContentDispositionHeaderValue parsedValue = ContentDispositionHeaderValue.Parse(headerValue);
                        byte[] bytes = response.RawBytes;
                        // The bytes are stored before they are returned, so the next request for
                        // the same OS and arch takes the local branch.
                        _localFileStore.UpdateRuntime(OS, arch, parsedValue.FileName.Replace("\"", ""), bytes);
                        return File(bytes, "application/octet-stream", parsedValue.FileName);  
                    }

                    else
                    {
                        return StatusCode(501, "Error while downloading go runtime.");
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, ex.Message);
            }

        }

        [HttpGet("download/pattern-executor/{OS}/{arch}")]
        public async Task<IActionResult> DownloadPatternExecutorWithAgentID(string OS, string arch, [FromHeader] HeaderData data, [FromQuery] string? agentId)
        {
            try
            {

                // Resolve the checksum expected for this agent's OS/Arch from the server's
                // version-details endpoint. When the local store has no executor matching
                // that checksum, download it from the server.
                string query = string.IsNullOrEmpty(agentId)
                    ? "discovery/go-executor/version-details/" + OS + "/" + arch
                    : $"discovery/go-executor/version-details/{OS}/{arch}?agentId={agentId}";

                string? expectedChecksum = null;
                // This inner catch takes any exception, including a failed request or unparsable
                // JSON. A failed checksum lookup is therefore logged and the download still goes
                // ahead.
                try
                {
                    var detailsResponse = await _agentRestService.ExecuteGetRequestR(data.AuthorizationToken, query);
                    if (!string.IsNullOrEmpty(detailsResponse?.Content))
                    {
                        var detailsJson = JsonDocument.Parse(detailsResponse.Content).RootElement;
                        // TryGetProperty throws InvalidOperationException when the root is not a
                        // JSON object, and the catch below handles it. ToString turns a string or
                        // numeric checksum into text alike.
                        if (detailsJson.TryGetProperty("go-executor-checksum", out var ck))
                            expectedChecksum = ck.ToString();
                    }
                }
                catch (Exception ex)
                {
                    Shared.Logger?.Error("Could not resolve executor checksum for agent " + agentId + ". " + ex.Message);
                    // Continue anyway - match with no checksum constraint.
                }


                // The expected checksum is null when the lookup failed or the property was absent.
                var goExecutor = _localFileStore.FindExecutor(OS, arch, expectedChecksum);
                if (goExecutor != null)
                {

                    Shared.Logger?.Info("Executor file exist and delivered from poller store. agentId=" + agentId + " checksum=" + expectedChecksum);
                    // PhysicalFile streams straight from disk and needs FilePath to be an absolute
                    // path.
                    return PhysicalFile(goExecutor.FilePath, "application/octet-stream", "\"" + Path.GetFileName(goExecutor.FilePath) + "\"");

                }
                else
                {                    
                    Shared.Logger?.Info("Executor not in poller store, fetching from main server. agentId=" + agentId + " checksum=" + expectedChecksum);
                    // The agentId, when present, is also sent to the backend download, so the
                    // backend receives the same agent context as the checksum query.
                    var response = string.IsNullOrEmpty(agentId)
                        ? await _agentRestService.DownloadFileFromServer(data.AuthorizationToken, "/discovery/download/pattern-executor/" + OS + "/" + arch)
                        : await _agentRestService.DownloadFileFromServer(data.AuthorizationToken, $"/discovery/download/pattern-executor/{OS}/{arch}?agentId={agentId}");


                    if (response.RawBytes.Length > 0 && response.Headers.Any(header => header.Name == "Content-Disposition"))
                    {
                        string headerValue = System.Convert.ToString(response.Headers.Where(header => header.Name == "Content-Disposition").FirstOrDefault().Value);
                        ContentDispositionHeaderValue parsedValue = ContentDispositionHeaderValue.Parse(headerValue);
                        byte[] bytes = response.RawBytes;
                        // The checksum resolved above is not passed to UpdateExecutor. The store
                        // receives only OS, arch, the unquoted file name and the bytes.
                        _localFileStore.UpdateExecutor(OS, arch, parsedValue.FileName.Replace("\"", ""), bytes);                       
                        return File(bytes, "application/octet-stream", parsedValue.FileName);
                    }

                    else
                    {
                        return StatusCode(501, "Error while downloading pattern executor.");
                    }

                }

            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, ex.Message);
            }
        }

        [HttpGet("context/{AgentID}")]
        public async Task<IActionResult> DownloadContext( int AgentID, [FromHeader] HeaderData data)
        {
            try
            {
                var response = await _agentRestService.ExecuteGetRequestR(data.AuthorizationToken, $"/discovery/context/{AgentID}");
				// Same relay pattern as the asset actions: parse a non-empty body, otherwise
				// return null with the backend's status.
				JsonElement? jsonResponse = !String.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content).RootElement : null;
 				return StatusCode((int)response.StatusCode, jsonResponse);

            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, ex.Message);
            }

        }

        [HttpPost("eligible/classification")]
        public async Task<IActionResult> DownloadClassifications([FromHeader] HeaderData data, JsonElement payload)
        {
            try
            {
                // Only HttpRequestException is caught here, so a JsonException from an unparsable
                // reply leaves the action.
                string json = payload.GetJsonWithPollerId();
                var response = await _agentRestService.ExecutePostRequestR(data.AuthorizationToken, "/discovery/eligible/classification", json);
                JsonElement? jsonResponse = !String.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content).RootElement : null;
                return StatusCode((int)response.StatusCode, jsonResponse);
            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, ex.Message);
            }
        }

        [HttpPost("eligible/workflow")]
        public async Task<IActionResult> DownloadWorkflows([FromHeader] HeaderData data, JsonElement payload)
        {
            try
            {
                string json = payload.GetJsonWithPollerId();
                var response = await _agentRestService.ExecutePostRequestR(data.AuthorizationToken, "/discovery/eligible/workflow", json);
                JsonElement? jsonResponse = !String.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content).RootElement : null;
                return StatusCode((int)response.StatusCode, jsonResponse);
            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, ex.Message);
            }
        }

        [HttpGet("reset/version-details/{OS}/{Arch}")]
        public async Task<IActionResult> RefreshVersionDetail(string OS, string Arch, [FromHeader] HeaderData data)
        {
            // For OS "windows" and Arch "x64" the key is "windows-x64". The response is the fixed
            // text {Success:true}, whatever ClearVersionDetails found.
            var cacheKey = OS + "-" + Arch;
            _localFileStore.ClearVersionDetails(cacheKey);
            return Ok("{Success:true}");
        }
    }
}
