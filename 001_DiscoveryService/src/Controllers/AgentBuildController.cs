/*
 * Proxies agent build requests to a remote server through AgentRestService, with a local file
 * store as a cache for the binaries. The version endpoint passes the remote status code and JSON
 * body straight through. The download endpoint first tries to learn the build version and looks in
 * LocalFileStoreService for a stored binary. On a miss it downloads the binary remotely, stores it
 * under that version when one was found, and returns the bytes.
 */
using DiscoveryService.Services;
using log4net;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;

namespace DiscoveryService.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class AgentBuildController : ControllerBase
    {
        /// <summary>
        /// File name handed to UpdateAgentBuild when a downloaded binary is stored.
        /// </summary>
        private const string AGENT_BUILD_FILENAME = "agentbuild.bin";
        private AgentRestService _agentRestService;
        private LocalFileStoreService _localFileStore;

        public AgentBuildController(AgentRestService agentRestService, LocalFileStoreService local_store)
        {
            _agentRestService = agentRestService;
            _localFileStore = local_store;
        }

        [HttpGet("version/{OS}/{Arch}/{AgentType}")]
        public async Task<IActionResult> GetAgentBuildVersion(string OS, string Arch, string AgentType, [FromHeader] HeaderData data)
        {
            RestSharp.IRestResponse response = await _agentRestService.ExecuteGetRequestR(data.AuthorizationToken, $"/agentbuild/version/{OS}/{Arch}/{AgentType}");
            // Uses the remote status code as is; the body is parsed JSON when content is non-empty
            // and null otherwise.
            return StatusCode((int)response.StatusCode,
                                      !string.IsNullOrEmpty(response?.Content) ? (JsonElement?)JsonDocument.Parse(response.Content).RootElement : null);
        }

        /// <summary>
        /// Route segment names differ in case from the parameters, but ASP.NET Core binds route
        /// values case-insensitively, so osplatform fills osPlatform.
        /// </summary>
        [HttpGet("download/{osplatform}/{arch}/{agentType}")]
        public async Task<IActionResult> DownloadPublicAgentBuild(string osPlatform, string arch, string agentType, [FromHeader] HeaderData data)
        {
            try
            {
                // Best-effort fetch of the version so the cached file can be looked up and stored by version.
                string? version = null;
                // Any exception here is logged and swallowed, leaving version null so the download
                // can still go ahead without it.
                try
                {
                    RestSharp.IRestResponse versionResponse = await _agentRestService.ExecuteGetRequestR(
                        data.AuthorizationToken,
                        $"/agentbuild/version/{osPlatform}/{arch}/{agentType}");

                    if (!string.IsNullOrEmpty(versionResponse?.Content))
                    {
                        System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(versionResponse.Content);
                        if (doc.RootElement.TryGetProperty("version", out System.Text.Json.JsonElement versionEl))
                        {
                            // JsonElement.ToString gives the plain text for a string value (for
                            // example 1.2.3) and the raw JSON text for numbers or other kinds.
                            version = versionEl.ToString();
                        }
                    }
                }
                catch (Exception vEx)
                {
                    Shared.Logger?.Error($"Could not resolve agent build version for {osPlatform}/{arch}/{agentType}. {vEx.Message}");
                }

                // Reuse the locally cached agent binary when available.
                // On a miss, fetch it from the main server and store it when the version is known.
                AgentBuild? cachedBuild = _localFileStore.FindAgentBuild(osPlatform, arch, agentType, version);
                if (cachedBuild != null)
                {
                    Shared.Logger?.Info($"Agent build exist and delivered from poller store. {osPlatform}/{arch}/{agentType} version={version}");
                    // Streams the stored file from disk instead of loading it into memory.
                    return PhysicalFile(cachedBuild.FilePath, "application/octet-stream");
                }

                Shared.Logger?.Info($"Agent build not in poller store, fetching from main server. {osPlatform}/{arch}/{agentType} version={version ?? "unresolved"}");

                byte[] result = await _agentRestService.DownloadAgentBuild(
                    data.AuthorizationToken,
                    $"/agentbuild/download/{osPlatform}/{arch}/{agentType}");

                // A null or zero-length result counts as a failed download and falls through to
                // the 500 response.
                if (result != null && result.Length > 0)
                {
                    // Without a version the bytes are served but not stored, so the next request
                    // for that build goes to the main server again.
                    if (!string.IsNullOrEmpty(version))
                    {
                        _localFileStore.UpdateAgentBuild(osPlatform, arch, agentType, version, AGENT_BUILD_FILENAME, result);
                    }
                    Shared.Logger?.Info($"Agent build downloaded from main server. {osPlatform}/{arch}/{agentType} version={version ?? "unresolved"} bytes={result.Length}");
                    return File(result, "application/octet-stream");
                }

                Shared.Logger?.Error($"Agent build download returned no content for {osPlatform}/{arch}/{agentType}.");
                return StatusCode(500, "Error while downloading file.");
            }
            catch (HttpRequestException httpRex)
            {
                Shared.Logger?.Error($"Agent build download failed for {osPlatform}/{arch}/{agentType}. {httpRex.Message}");
                return StatusCode(500, httpRex.Message);
            }
        }
    }
}
