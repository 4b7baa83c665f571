/*
 * Exposes agent-facing HTTP endpoints under api/agent. Most of them relay each request to an
 * upstream service through AgentRestService, passing along the caller's authorization token from
 * the headers. For JSON bodies they forward the string produced by JsonUtil.GetJsonWithPollerId.
 * Relayed replies keep the upstream status code and, when non-empty, are parsed and returned as
 * JSON. Download endpoints for patch databases, macOS distributions and cab files first look for a
 * copy under Constants.PATCH_REPO_PATH and serve it directly, going upstream only on a miss; only
 * the cab endpoint writes what it downloads back to that store. The refresh endpoint also records
 * go-executor checksum details in LocalFileStoreService.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using DiscoveryService.Services;
using DiscoveryService.Utils;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using RestSharp;

namespace DiscoveryService.Controllers
{
    /// <summary>
    /// The [controller] token takes the class name minus its Controller suffix, giving routes such
    /// as api/agent/refresh. [ApiController] binds the complex JSON payload from the body and binds
    /// simple parameters that are not in the route template from the query string.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class AgentController : ControllerBase
    {
        /// <summary>
        /// Upstream client used by every endpoint; its replies or downloaded bytes decide what each
        /// action returns.
        /// </summary>
        private readonly AgentRestService _agentRestService;
        /// <summary>
        /// Only Refresh uses this store, to keep executor version details taken from refresh
        /// replies.
        /// </summary>
        LocalFileStoreService _localFileStore = null;

        /// <summary>
        /// Both dependencies are supplied by the ASP.NET Core container each time a request creates
        /// the controller.
        /// </summary>
        public AgentController(AgentRestService agentRestService, LocalFileStoreService local_store)
        {
            _agentRestService = agentRestService;
            _localFileStore = local_store;
        }


        [HttpPost("refresh")]
        public async Task<IActionResult> Refresh([FromHeader] HeaderData data, JsonElement payload)
        {
            // The incoming payload is turned into the JSON string that is sent upstream as the
            // request body.
            string payloadWithPollerId = JsonUtil.GetJsonWithPollerId(payload);
            // The upstream call is awaited before the try block, so anything it throws leaves the
            // action instead of reaching the empty catch below.
            IRestResponse response = await _agentRestService.ExecutePostRequestR(data.AuthorizationToken, "/agent/refresh", payloadWithPollerId);
            try
            {
                // Holds only the checksum, so the stored value is a one-property JSON object.
                Dictionary<string, string> goExecutorDetails = new Dictionary<string, string>();
                var json_string = response?.Content;
                // A null reply body makes Parse throw, which the catch absorbs; the reply is then
                // relayed without storing anything.
                JsonElement doc = JsonDocument.Parse(json_string).RootElement;
                // Reparsing into a JsonNode allows string indexers, where a missing property gives
                // null rather than throwing. Indexing into a null goExecutorDetails then throws a
                // NullReferenceException, which lands in the catch.
                JsonNode jsonNode = JsonNode.Parse(doc.GetRawText());
                System.Text.Json.Nodes.JsonNode go_executor_details = jsonNode["goExecutorDetails"];

                // Builds the store key from two fields, e.g. platform "linux" and architecture
                // "amd64" give "linux-amd64". A missing field interpolates as empty, so a missing
                // architecture gives "linux-".
                var platform_architecture = $"{go_executor_details["platform"]}-{go_executor_details["architecture"]}";
                // If the checksum property is absent, calling ToString on the null node throws, so
                // no version details are stored for this reply.
                var go_executor_checksum = go_executor_details["go-executor-checksum"].ToString();
                goExecutorDetails.Add("go-executor-checksum", go_executor_checksum);
                // Records the checksum object under the platform-architecture key, converted to a
                // JsonElement for the store.
                _localFileStore.AddVersionDetails(platform_architecture, JsonSerializer.SerializeToElement(goExecutorDetails));
            }
            catch { }
            // Every relaying endpoint ends this way: the upstream status code is mirrored, and a
            // non-empty body is parsed and returned as JSON. An empty or null body yields a
            // response with no content. A non-empty body must be valid JSON, because parsing it is
            // how it gets passed through.
            return StatusCode((int)response.StatusCode, !string.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content)?.RootElement : null);
        }

        [HttpPost("sysinfo")]
        public async Task<IActionResult> SysInfo([FromHeader] HeaderData data, JsonElement payload)
        {
            // The agent's system information is converted the same way before forwarding.
            string json = JsonUtil.GetJsonWithPollerId(payload);

            // Forwarded as a POST to the matching upstream path; the reply is mirrored below.
            IRestResponse response = await _agentRestService.ExecutePostRequestR(data.AuthorizationToken, "/agent/sysinfo", json);
            return StatusCode((int)response.StatusCode, !string.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content)?.RootElement : null);

        }

        [HttpPost("command/{command}")]
        public async Task<IActionResult> CommandProcessingRequest(string command, JsonElement payload, [FromHeader] HeaderData data)
        {
            // Any command name from the route is accepted here; the converted payload goes with
            // it.
            string json = JsonUtil.GetJsonWithPollerId(payload);

            // The route's command segment is appended to the upstream path, e.g. command "scan"
            // goes to /agent/command/scan.
            IRestResponse response = await _agentRestService.ExecutePostRequestR(data.AuthorizationToken, "/agent/command/" + command, json);
            return StatusCode((int)response.StatusCode, !string.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content)?.RootElement : null);
        }
        [HttpPost("softwareUsage")]
        public async Task<IActionResult> SoftwareUsage(JsonElement payload, [FromHeader] HeaderData data)
        {
            // Software usage payloads follow the same convert-and-forward path as the other JSON
            // posts.
            string json = JsonUtil.GetJsonWithPollerId(payload);
            IRestResponse response = await _agentRestService.ExecutePostRequestR(data.AuthorizationToken, "/agent/softwareUsage", json);
            return StatusCode((int)response.StatusCode, !string.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content)?.RootElement : null);
        }
        [HttpPost("discoveredPatches")]
        public async Task<IActionResult> DiscoveredPatches(JsonElement payload, [FromHeader] HeaderData data)
        {
            // The discovered patches payload is converted before being forwarded.
            string payloadWithPollerId = JsonUtil.GetJsonWithPollerId(payload);
            IRestResponse response = await _agentRestService.ExecutePostRequestR(data.AuthorizationToken, "/agent/discoveredPatches", payloadWithPollerId);
            return StatusCode((int)response.StatusCode, !string.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content)?.RootElement : null);
        }

        [HttpGet("categoryfilemap/{AgentID}")]
        public async Task<IActionResult> CategoryFilemap([FromHeader] HeaderData data, int AgentID, [FromBody] JsonElement? payload)
        {

            // The body is optional on this GET. When none is bound, null is passed on, and the
            // upstream request is presumably sent without a body.
            string json = payload == null ? null : JsonUtil.GetJsonWithPollerId(payload.GetValueOrDefault());
            // The agent id from the route becomes part of the upstream path.
            IRestResponse response = await _agentRestService.ExecuteGetRequestR(data.AuthorizationToken, $"agent/categoryfilemap/{AgentID}", json);
            return StatusCode((int)response.StatusCode, !string.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content)?.RootElement : null);
        }

        [HttpGet("categorymap")]
        public async Task<IActionResult> CategoryMap([FromHeader] HeaderData data)
        {
            // Nothing but the token is forwarded; no body or query values are sent.
            IRestResponse response = await _agentRestService.ExecuteGetRequestR(data.AuthorizationToken, "agent/categorymap");
            return StatusCode((int)response.StatusCode, !string.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content)?.RootElement : null);
        }


        [HttpGet("kblist")]// Defender pattern list
        public async Task<IActionResult> GetDefenderKBID(String productName, [FromHeader] HeaderData data)
        {
            // productName is concatenated into the query string as given. A missing value
            // concatenates as empty, giving productName= with nothing after it.
            IRestResponse response = await _agentRestService.ExecuteGetRequestR(data.AuthorizationToken, "/agent/kblist?productName=" + productName);
            return StatusCode((int)response.StatusCode, !string.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content)?.RootElement : null);
        }

        [HttpGet("defender/kblist/{AgentID}")]// Defender pattern list
        public async Task<IActionResult> RequestDefinitionUpdateList(int AgentID, [FromHeader] HeaderData data)
        {

            // The agent id is placed in the upstream path; nothing else is forwarded.
            IRestResponse response = await _agentRestService.ExecuteGetRequestR(data.AuthorizationToken, $"defender/kblist/{AgentID}");
            return StatusCode((int)response.StatusCode, !string.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content)?.RootElement : null);
        }

        [HttpPost("command/update/status/{cmdid}")]
        public async Task<IActionResult> UpdateCommandStatus(int cmdid, string commandState, [FromHeader] HeaderData data)
        {
            // commandState is bound from the caller's query string and relayed as the same query
            // parameter. No body is sent upstream.
            IRestResponse response = await _agentRestService.ExecutePostRequestR(data.AuthorizationToken, $"/agent/command/update/status/{cmdid}?commandState={commandState}");
            return StatusCode((int)response.StatusCode, !string.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content)?.RootElement : null);
        }
        [HttpPost("command/update/executionstatus/{cmdid}")]
        public async Task<IActionResult> UpdateCommandExecutionStatus(int cmdid, string executionStatus, [FromHeader] HeaderData data)
        {
            // Same shape as the status update, but with executionStatus as the relayed query
            // parameter.
            IRestResponse response = await _agentRestService.ExecutePostRequestR(data.AuthorizationToken, $"/agent/command/update/executionstatus/{cmdid}?executionStatus={executionStatus}");
            return StatusCode((int)response.StatusCode, !string.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content)?.RootElement : null);
        }

        [HttpGet("command/status/{cmdid}")]
        public async Task<IActionResult> GetCommandStatus(int cmdid, [FromHeader] HeaderData data)
        {
            // Read-only lookup of a command's status by its id.
            IRestResponse response = await _agentRestService.ExecuteGetRequestR(data.AuthorizationToken, $"/agent/command/status/{cmdid}");
            return StatusCode((int)response.StatusCode, !string.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content)?.RootElement : null);
        }

        [HttpPost("command/target/{cmdid}")]
        public async Task<IActionResult> GetCommandTarget(int cmdid, [FromQuery] bool msuSupported, [FromBody] JsonElement payload, [FromHeader] HeaderData data)
        {
            string json = JsonUtil.GetJsonWithPollerId(payload);
            // The bool is formatted by interpolation, so true becomes msuSupported=True in the
            // upstream query.
            IRestResponse response = await _agentRestService.ExecutePostRequestR(data.AuthorizationToken, $"/agent/command/target/{cmdid}?msuSupported={msuSupported}", json);
            return StatusCode((int)response.StatusCode, !string.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content)?.RootElement : null);
        }

        [HttpPost("patchScanStatus/{AgentID}/{scanstatus}")]
        public async Task<IActionResult> SendPatchScanStatus(int AgentID, string scanstatus, [FromHeader] HeaderData data)
        {
            // Both route values form the upstream path, e.g. agent 7 and status "done" give
            // /agent/patchScanStatus/7/done; no body is sent.
            IRestResponse response = await _agentRestService.ExecutePostRequestR(data.AuthorizationToken, $"/agent/patchScanStatus/{AgentID}/{scanstatus}");
            return StatusCode((int)response.StatusCode, !string.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content)?.RootElement : null);
        }

        [HttpPatch("{AgentID}")]
        public async Task<IActionResult> SendDeviceID(int AgentID, JsonElement? payload, [FromHeader] HeaderData data)
        {
            // The PATCH body is optional, and null is forwarded when the caller sends none.
            string json = payload == null ? null : JsonUtil.GetJsonWithPollerId(payload.GetValueOrDefault());
            IRestResponse response = await _agentRestService.ExecutePatchRequestR(data.AuthorizationToken, $"/agent/{AgentID}", json);
            return StatusCode((int)response.StatusCode, !string.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content)?.RootElement : null);

        }


        [HttpGet("download/patchdb/size")]
        public async Task<IActionResult> GetZipFileSize(string fileName, [FromHeader] HeaderData data)
        {
            // The file name is passed through as a query parameter; the upstream reply reports the
            // size.
            IRestResponse response = await _agentRestService.ExecuteGetRequestR(data.AuthorizationToken, "/agent/download/patchdb/size?fileName=" + fileName);
            return StatusCode((int)response.StatusCode, !string.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content)?.RootElement : null);
        }


        [HttpGet("download/patchdb")]
        public async Task<IActionResult> DownloadPatchDB(string fileName, JsonElement? payload, [FromHeader] HeaderData data)
        {
            // Built before the try block but only used when the file is not cached locally.
            string json = payload == null ? null : JsonUtil.GetJsonWithPollerId(payload.GetValueOrDefault());
            try
            {
                // GetFullPath resolves relative segments. For example, fileName "../x.db" resolves
                // to a file beside the windows folder rather than inside it.
                string filePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(Constants.PATCH_REPO_PATH, "windows", fileName));
                // The resolved path must start with the windows folder plus a trailing separator.
                // The separator keeps a sibling such as "windows2" from matching. The comparison
                // is ordinal, so it is case-sensitive.
                if (!filePath.StartsWith(System.IO.Path.GetFullPath(System.IO.Path.Combine(Constants.PATCH_REPO_PATH, "windows")) + System.IO.Path.DirectorySeparatorChar, StringComparison.Ordinal))
                {
                    return BadRequest("Invalid file name.");
                }
                // A cached copy is served without contacting upstream; ReadAllBytes loads the
                // whole file into memory first.
                if (System.IO.File.Exists(filePath))
                {
                    Shared.Logger?.Info($"Patch db file exist at '{filePath}'");
                    return File(System.IO.File.ReadAllBytes(filePath), "application/octet-stream", "\"" + System.IO.Path.GetFileName(filePath) + "\"");
                }
                // On a cache miss the file comes from upstream with the optional payload and is
                // returned without being saved locally.
                var fileBytes = await _agentRestService.DownloadWithPayload(data.AuthorizationToken, "/agent/download/patchdb?fileName=" + fileName, json);
                // A zero-length download is reported as 501 instead of being returned as an empty
                // file.
                if (fileBytes.Length > 0)
                {
                    return File(fileBytes, "application/octet-stream");
                }
                else
                {
                    return StatusCode(501, "Error while downloading file.");
                }
            }
            catch (HttpRequestException ex)
            {
                // Only HttpRequestException is turned into a 500 carrying its message; other
                // exceptions leave the action.
                return StatusCode(500, ex.Message);
            }
        }

        [HttpPost("refreshinfo")]
        public async Task<IActionResult> RefreshInfo(JsonElement payload, [FromHeader] HeaderData data)
        {
            string payloadWithPollerId = JsonUtil.GetJsonWithPollerId(payload);
            IRestResponse response = await _agentRestService.ExecutePostRequestR(data.AuthorizationToken, "/agent/refreshinfo", payloadWithPollerId);
            return StatusCode((int)response.StatusCode, !string.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content)?.RootElement : null);
        }

        [HttpGet("download/repofile/{agentId}")]
        public async Task<IActionResult> DownloadRepofile(int agentId, [FromHeader] HeaderData data)
        {
            try
            {
                // The poller's URL is sent upstream as Base64 of its UTF-8 bytes in the pollerUrl
                // query parameter.
                var pollerURL = Convert.ToBase64String(Encoding.UTF8.GetBytes(GlobalSet.PollerURL));

                // The agent-specific repo file comes back as raw bytes and is not cached locally.
                var fileBytes = await _agentRestService.DownloadAgentBuild(data.AuthorizationToken, $"/agent/download/repofile/{agentId}?pollerUrl={pollerURL}");
                if (fileBytes.Length > 0)
                {
                    return File(fileBytes, "application/octet-stream");
                }
                else
                {
                    return StatusCode(501, "Error while downloading file.");
                }
            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, ex.Message);
            }
        }

        [HttpGet("download/thirdpartyapplicationinfo/{agentId}")]
        public async Task<IActionResult> DownloadThirdPartyApplicationInfo(int agentId, [FromHeader] HeaderData data)
        {
            try
            {
                var xmlFile = await _agentRestService.DownloadXmlReturnString(data.AuthorizationToken, $"/agent/download/thirdpartyapplicationinfo/{agentId}");
                // A null or empty string from the download is reported as 501.
                if (xmlFile?.Length > 0)
                {
                    // The XML text is returned as-is in a 200 response rather than as a file
                    // download.
                    return Ok(xmlFile);
                }
                else
                {
                    return StatusCode(501, "Error while downloading file.");
                }
            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, ex.Message);
            }
        }

        [HttpPost("download/macosdist/{agentId}")]
        public async Task<IActionResult> DownloadMacOsDist(int agentId, [FromQuery] string osVersion, [FromHeader] HeaderData data)
        {
            try
            {
                string version = osVersion;
                // Only the major version is used to find a local file, e.g. "13.6.1" becomes "13",
                // while "14" has no dot and stays as is. A null osVersion throws here, and that
                // exception is not the type caught below.
                if (version.Contains('.'))
                {
                    version = version.Substring(0, version.IndexOf(".")).Replace(".", "");
                }

                string macosStorePath = System.IO.Path.Combine(Constants.PATCH_REPO_PATH, "macos");
                // The store folder is created if missing, because Directory.GetFiles throws when
                // its directory does not exist.
                if (!System.IO.Directory.Exists(macosStorePath))
                {
                    System.IO.Directory.CreateDirectory(macosStorePath);
                }
                // Matches archives starting with the major version, e.g. pattern "13*.7z" finds
                // "13-dist.7z". When several match, the first entry the file system returns is
                // served.
                string[] fileArray = System.IO.Directory.GetFiles(macosStorePath, version + "*.7z");

                string filePath;
                if (fileArray.Length > 0)
                {
                    filePath = fileArray[0];
                    // Serves the match directly, with its own file name as the download name.
                    if (System.IO.File.Exists(filePath))
                    {
                        Shared.Logger?.Info($"Mac dist exist at '{filePath}'");
                        return File(System.IO.File.ReadAllBytes(filePath), "application/octet-stream", "\"" + System.IO.Path.GetFileName(filePath) + "\"");
                    }
                }
                 
                // A miss goes upstream with the full osVersion, not the shortened one. The result
                // is returned without being stored in the macos folder.
                var response = await _agentRestService.DownloadPostRequest(data.AuthorizationToken, $"/agent/download/macosdist/{agentId}?osVersion={osVersion}");
                if (response.Length > 0)
                {
                    return File(response, "application/octet-stream");
                }
                else
                {
                    return StatusCode(501, "Error while downloading file.");
                }
            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, ex.Message);
            }
        }

        [HttpPost("linux/installedPatches")]
        public async Task<IActionResult> GetLinuxInstalledPatches(JsonElement payload, [FromHeader] HeaderData data)
        {
            string json = JsonUtil.GetJsonWithPollerId(payload);
            IRestResponse response = await _agentRestService.ExecutePostRequestR(data.AuthorizationToken, "/agent/linux/installedPatches", json);
            return StatusCode((int)response.StatusCode, !string.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content)?.RootElement : null);
        }

        [HttpGet("download/cab")]
        public async Task<IActionResult> DownloadCabfile(string uuid, [FromHeader] HeaderData data)
        {
            try
            {
                // The cab cache folder is created up front, so both the lookup and the later write
                // find it in place.
                string cabStorePath = System.IO.Path.Combine(Constants.PATCH_REPO_PATH, "cabstore");
                if (!System.IO.Directory.Exists(cabStorePath))
                {
                    System.IO.Directory.CreateDirectory(cabStorePath);
                }
                // A uuid containing a directory part is rejected, because GetFileName strips it,
                // e.g. "a/b" gives "b" and fails the comparison. Null or empty values are rejected
                // too.
                if (string.IsNullOrEmpty(uuid) || System.IO.Path.GetFileName(uuid) != uuid)
                {
                    return BadRequest("Invalid uuid.");
                }
                // Finds a cached file for this uuid with any extension, e.g. "1234" matches
                // "1234.cab".
                string[] fileArray = System.IO.Directory.GetFiles(cabStorePath, uuid + ".*");

                string filePath;
                if (fileArray.Length > 0)
                {
                    filePath = fileArray[0];
                    if (System.IO.File.Exists(filePath))
                    {
                        Shared.Logger?.Info($"Cab file exist at '{filePath}'");
                        return File(System.IO.File.ReadAllBytes(filePath), "application/octet-stream", "\"" + System.IO.Path.GetFileName(filePath) + "\"");
                    }
                }
                // The raw upstream response is needed here, because its headers carry the file
                // name used to cache the download.
                var result = await _agentRestService.DownloadFileFromServer(data.AuthorizationToken, "/agent/download/cab?uuid=" + uuid, RestSharp.Method.GET);

                if (result.RawBytes.Length > 0)
                {
                    // Header lookup is by exact, case-sensitive name. When the header is absent,
                    // Convert.ToString of null yields an empty string, which selects the error
                    // branch.
                    String content_disposition = Convert.ToString(result.Headers.Where(header => header.Name == "Content-Disposition")?.FirstOrDefault()?.Value);
                    if (!String.IsNullOrEmpty(content_disposition))
                    {
                        ContentDispositionHeaderValue content_disposition_val = ContentDispositionHeaderValue.Parse(content_disposition);

                        // Quotes are stripped from the header's file name, so "\"1234.cab\"" is
                        // saved as 1234.cab. Later requests for that uuid then hit the cache
                        // through the pattern above.
                        string cabPath = System.IO.Path.Combine(cabStorePath, content_disposition_val.FileName.Replace("\"", ""));

                        // Creates the parent folder of the target path when it does not already
                        // exist.
                        if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(cabPath)))
                        {
                            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(cabPath));
                        }
                        // FileMode.Create overwrites any existing file of that name with the new
                        // bytes.
                        using (var bw = new BinaryWriter(System.IO.File.Open(cabPath, FileMode.Create)))
                        {
                            bw.Write(result.RawBytes);
                            bw.Close();
                        }
                        // The same bytes just written to the cache are also returned to the
                        // caller, named after the header's file name.
                        return File(result.RawBytes, "application/octet-stream", content_disposition_val.FileName);
                    }
                    else
                    {
                        // Without a Content-Disposition header the body is treated as error text,
                        // decoded as UTF-8 and returned with 501.
                        return StatusCode(501, "File Error. " + Encoding.UTF8.GetString(result.RawBytes));
                    }
                }
                else
                {
                    return StatusCode(501, "Error while downloading file.");
                }
            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, ex.Message);
            }
        }

        [HttpPost("windows-patch/remove-superseded-uuids")]
        public async Task<IActionResult> RemoveSuperseded(JsonElement payload, [FromHeader] HeaderData data)
        {
            try
            {
                // Conversion and forwarding sit inside the try, so an HttpRequestException from
                // either becomes a 500.
                string json = JsonUtil.GetJsonWithPollerId(payload);
                IRestResponse response = await _agentRestService.ExecutePostRequestR(data.AuthorizationToken, "/agent/windows-patch/remove-superseded-uuids", json);
                return StatusCode((int)response.StatusCode, !string.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content)?.RootElement : null);

            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, ex.Message);
            }
        }

        [HttpPost("logs/upload/{AgentID}")]
        public async Task<IActionResult> LogUpload(int AgentID, [FromHeader] HeaderData data)
        {

            // Only the first uploaded form file is used; a request with no file gets 400.
            var file = Request.Form.Files.Count > 0 ? Request.Form.Files[0] : null;
            if (file == null) return BadRequest("Missing file in request");

            byte[] file_bytes;
            using (var ms = new MemoryStream())
            {
                // The whole file is buffered in memory before forwarding, and its size is logged.
                file.CopyTo(ms);
                file_bytes = ms.ToArray();
                Shared.Logger.Info($"Agent log file '{file.FileName}' total bytes [{file_bytes.LongLength}] received.");
            }

            // The file is forwarded upstream under its original file name as received from the
            // client.
            var response = await _agentRestService.UploadFileToServer(data.AuthorizationToken, $"/agent/logs/upload/{AgentID}", file.FileName, file_bytes);
            // Always answers 200 with whatever UploadFileToServer returned as the body, whatever
            // the upstream outcome.
            return Ok(response);
        }


        [HttpPost("discovery/data")]
        public async Task<IActionResult> DiscoveredData(JsonElement payload, [FromHeader] HeaderData data)
        {
            // Full discovery data is converted and posted; the later delta endpoint posts to a
            // separate path.
            string json = JsonUtil.GetJsonWithPollerId(payload);
            IRestResponse response = await _agentRestService.ExecutePostRequestR(data.AuthorizationToken, "/agent/discovery/data", json);

            return StatusCode((int)response.StatusCode, !string.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content)?.RootElement : null);
        }

        /// <summary>
        /// This method shares a name with the patch database size endpoint but differs in
        /// parameters. Routing selects it by this template, and it relays the agent's command
        /// execution info.
        /// </summary>
        [HttpGet("service-discovery/get-command-execution-info/{AgentID}")]
        public async Task<IActionResult> GetZipFileSize(int AgentID, [FromHeader] HeaderData data)
        {
            IRestResponse response = await _agentRestService.ExecuteGetRequestR(data.AuthorizationToken, $"/agent/service-discovery/get-command-execution-info/{AgentID}");
            return StatusCode((int)response.StatusCode, !string.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content)?.RootElement : null);
        }

        [HttpPost("service-discovery/data")]
        public async Task<IActionResult> ServiceData(JsonElement payload, [FromHeader] HeaderData data)
        {
            // Service discovery payloads take the same convert-and-forward path.
            string json = JsonUtil.GetJsonWithPollerId(payload);
            IRestResponse response = await _agentRestService.ExecutePostRequestR(data.AuthorizationToken, "/agent/service-discovery/data", json);

            return StatusCode((int)response.StatusCode, !string.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content)?.RootElement : null);
        }

        [HttpPost("{resourceid}/discovery/eligible/classification")]
        public async Task<IActionResult> DownloadClassifications(string resourceid, [FromHeader] HeaderData data, JsonElement payload)
        {
            try
            {
                // The resource id from the route is placed in the upstream path before
                // /discovery/eligible/classification.
                string json = JsonUtil.GetJsonWithPollerId(payload);
                IRestResponse response = await _agentRestService.ExecutePostRequestR(data.AuthorizationToken, $"/agent/{resourceid}/discovery/eligible/classification", json);

                return StatusCode((int)response.StatusCode, !string.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content)?.RootElement : null);
            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, ex.Message);
            }
        }

        [HttpPost("{resourceid}/discovery/eligible/discovery")]
        public async Task<IActionResult> DownloadWorkflows(string resourceid, [FromHeader] HeaderData data, JsonElement payload)
        {
            try
            {
                // Same flow as the classification endpoint, aimed at the eligible discovery path.
                string json = JsonUtil.GetJsonWithPollerId(payload);
                IRestResponse response = await _agentRestService.ExecutePostRequestR(data.AuthorizationToken, $"/agent/{resourceid}/discovery/eligible/discovery", json);
                return StatusCode((int)response.StatusCode, !string.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content)?.RootElement : null);

            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, ex.Message);
            }

        }

        [HttpPost("discovery/delta")]
        public async Task<IActionResult> DiscoveredDelta(JsonElement payload, [FromHeader] HeaderData data)
        {
            // Delta discovery data goes to its own upstream path, separate from full discovery
            // data.
            string json = JsonUtil.GetJsonWithPollerId(payload);
            IRestResponse response = await _agentRestService.ExecutePostRequestR(data.AuthorizationToken, "/agent/discovery/delta", json);

            return StatusCode((int)response.StatusCode, !string.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content)?.RootElement : null);
        }

        [HttpPost("installation/{configType}")]
        public async Task<IActionResult> InstallationConfigType(string configType, [FromHeader] HeaderData data, JsonElement payload)
        {
            try
            {
                // The configuration type from the route selects the upstream installation path.
                string json = JsonUtil.GetJsonWithPollerId(payload);
                IRestResponse response = await _agentRestService.ExecutePostRequestR(data.AuthorizationToken, $"/agent/installation/{configType}", json);
                return StatusCode((int)response.StatusCode, !string.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content)?.RootElement : null);

            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, ex.Message);
            }
        }

        [HttpPost("installation/executionstatus/{configType}")]
        public async Task<IActionResult> InstallationExecutionStatus(string configType, [FromHeader] HeaderData data, JsonElement payload)
        {
            try
            {
                // Execution status for an installation configuration type is forwarded with the
                // converted payload.
                string json = JsonUtil.GetJsonWithPollerId(payload);
                IRestResponse response = await _agentRestService.ExecutePostRequestR(data.AuthorizationToken, $"/agent/installation/executionstatus/{configType}", json);
                return StatusCode((int)response.StatusCode, !string.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content)?.RootElement : null);

            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, ex.Message);
            }
        }

        [HttpPost("installation/{configType}/{id}")]
        public async Task<IActionResult> InstallationTarget(string configType, string id, [FromHeader] HeaderData data, JsonElement payload)
        {
            try
            {
                // Both the configuration type and the id from the route go into the upstream path.
                string json = JsonUtil.GetJsonWithPollerId(payload);
                IRestResponse response = await _agentRestService.ExecutePostRequestR(data.AuthorizationToken, $"/agent/installation/{configType}/{id}", json);
                return StatusCode((int)response.StatusCode, !string.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content)?.RootElement : null);

            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, ex.Message);
            }
        }

        [HttpGet("installation/{configType}/status/{id}")]
        public async Task<IActionResult> InstallationStatus(string configType, string id, [FromHeader] HeaderData data, JsonElement? payload)
        {
            try
            {
                // The body is optional on this GET, and null is forwarded when absent.
                string json = payload == null ? null : JsonUtil.GetJsonWithPollerId(payload.GetValueOrDefault());

                IRestResponse response = await _agentRestService.ExecuteGetRequestR(data.AuthorizationToken, $"/agent/installation/{configType}/status/{id}", json);
                return StatusCode((int)response.StatusCode, !string.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content)?.RootElement : null);

            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, ex.Message);
            }

        }

        [HttpGet("patch-info/{agentId}")]
        public async Task<IActionResult> GetPatchInfo(int agentId, [FromHeader] HeaderData data)
        {
            try
            {
                // Read-only lookup of patch info; only the token and agent id are sent.
                IRestResponse response = await _agentRestService.ExecuteGetRequestR(data.AuthorizationToken, $"/agent/patch-info/{agentId}");
                return StatusCode((int)response.StatusCode, !string.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content)?.RootElement : null);
            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, ex.Message);
            }
        }


        [HttpPost("{agentid}/{componentname}/discovery")]
        public async Task<IActionResult> SendComponentDiscovery(int agentid, string componentname, [FromBody] JsonElement payload, [FromHeader] HeaderData data)
        {
            // Agent id and component name from the route form the upstream path, e.g. 5 and "sql"
            // give /agent/5/sql/discovery.
            string json = JsonUtil.GetJsonWithPollerId(payload);
            IRestResponse response = await _agentRestService.ExecutePostRequestR(data.AuthorizationToken, $"/agent/{agentid}/{componentname}/discovery", json);
            return StatusCode((int)response.StatusCode, !string.IsNullOrEmpty(response?.Content) ? JsonDocument.Parse(response?.Content)?.RootElement : null);
        }
    }
}
