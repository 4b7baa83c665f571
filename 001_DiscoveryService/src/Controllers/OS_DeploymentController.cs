/*
 * Relays OS deployment calls to an upstream API through AgentRestService, and also does two local
 * jobs: saving an uploaded OS image to disk and rebuilding a PXE boot image. Each relay method
 * builds an upstream path, picks a token and forwards the request. It then returns the upstream
 * status code with the body parsed as JSON, or null when the body is empty. Passcode and the
 * poller routes use Shared.Token, ListImages uses the header token, and the installation routes
 * fall back to Shared.Token when the header holds no token text. BuildPXE runs dism through
 * RunProcessAndStreamOutput in a fixed mount, copy, commit order and streams the process output to
 * a plain-text response.
 */
using DiscoveryService.Services;
using Microsoft.AspNetCore.Http.Headers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace DiscoveryService.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class OS_DeploymentController : ControllerBase
    {
        private AgentRestService _agentRestService;
        public OS_DeploymentController(AgentRestService agentRestService)
        {
            _agentRestService = agentRestService;
        }


        [HttpGet("deployment/passcode/{passcode}")]
        public async Task<IActionResult> Passcode(string passcode)
        {
            try
            {
                var queryParameters = new Dictionary<string, string>();
                // The passcode is concatenated into the path, so abc123 becomes
                // /os_deployment/deployment/passcode/abc123; the query dictionary stays empty.
                var response = await _agentRestService.ExecuteGetRequestR(Shared.Token, "/os_deployment/deployment/passcode/" + passcode, null, queryParameters);
                // An empty upstream body gives a null result body with the upstream status, and
                // any other content is parsed as JSON. Only HttpRequestException is caught, so a
                // JSON parse failure propagates to the framework.
                return StatusCode((int)response.StatusCode, string.IsNullOrEmpty(response?.Content) ? null : JsonDocument.Parse(response?.Content).RootElement);
            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, ex.Message);
            }
        }


        [HttpPost("osd/image/search/byqual")]
        public async Task<IActionResult> ListImages([FromQuery] int offset, [FromQuery] int size, [FromHeader] HeaderData data)
        {
            try
            {
                var queryParameters = new Dictionary<string, string>();
                // Offset and size are written into the path's query string, so offset=20 and
                // size=10 give ...byqual?offset=20&size=10. Query values that are absent bind as
                // 0.
                var response = await _agentRestService.ExecutePostRequestR(data.AuthorizationToken, $"/os_deployment/osd/image/search/byqual?offset={offset}&size={size}", queryParameters);
                return StatusCode((int)response.StatusCode, string.IsNullOrEmpty(response?.Content) ? null : JsonDocument.Parse(response?.Content).RootElement);
            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, ex.Message);
            }
        }


        /// <summary>
        /// The route token is {ID} and the parameter is id; route values match without regard to
        /// case, so the number still binds.
        /// </summary>
        [HttpPost("installation/{ID}")]
        public async Task<IActionResult> Installation(int id, [FromHeader] HeaderData data, JsonElement payload)
        {
            try
            {
                // What goes upstream is the JSON that GetJsonWithPollerId builds from the incoming
                // payload, not the payload itself.
                var jsonpayload = Utils.JsonUtil.GetJsonWithPollerId(payload);
                // Every occurrence of Bearer is removed here only to test whether any token text
                // remains; a null header counts as empty.
                var token = (data.AuthorizationToken ?? "").Replace("Bearer", "").Trim();
                // With no token text left, Shared.Token is used. Otherwise the original header
                // value is forwarded unchanged with its prefix: Bearer abc stays Bearer abc, while
                // Bearer alone falls back to Shared.Token.
                token = string.IsNullOrEmpty(token.Trim()) ? Shared.Token : data.AuthorizationToken;
                var response = await _agentRestService.ExecutePostRequestR(token, $"/os_deployment/installation/{id}", jsonpayload);
                return StatusCode((int)response.StatusCode, string.IsNullOrEmpty(response?.Content) ? null : JsonDocument.Parse(response?.Content).RootElement);
            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, ex.Message);
            }
        }

        [HttpPatch("installation/{ID}")]
        public async Task<IActionResult> InstallationStatus(int id, [FromHeader] HeaderData data, JsonElement payload)
        {
            try
            {
                var jsonpayload = Utils.JsonUtil.GetJsonWithPollerId(payload);
                var token = (data.AuthorizationToken ?? "").Replace("Bearer", "").Trim();
                token = string.IsNullOrEmpty(token.Trim()) ? Shared.Token : data.AuthorizationToken;
                var response = await _agentRestService.ExecutePatchRequestR(token, $"/os_deployment/installation/{id}", jsonpayload);
                return StatusCode((int)response.StatusCode, string.IsNullOrEmpty(response?.Content) ? null : JsonDocument.Parse(response?.Content).RootElement);
            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, ex.Message);
            }
        }

        [HttpPost("poller/installation/{ID}")]
        public async Task<IActionResult> PollerInstallation(int id, [FromHeader] HeaderData data, JsonElement payload)
        {
            try
            {
                var jsonpayload = Utils.JsonUtil.GetJsonWithPollerId(payload);
                var queryParameters = new Dictionary<string, string>();
                // Poller routes use Shared.Token whatever headers arrive, and they pass an empty
                // query dictionary.
                var response = await _agentRestService.ExecutePostRequestR(Shared.Token, $"/os_deployment/poller/installation/{id}", jsonpayload, queryParameters);
                return StatusCode((int)response.StatusCode, string.IsNullOrEmpty(response?.Content) ? null : JsonDocument.Parse(response?.Content).RootElement);
            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, ex.Message);
            }
        }


        [HttpPatch("poller/installation/{ID}")]
        public async Task<IActionResult> PollerInstallationStatus(int id, [FromHeader] HeaderData data, JsonElement payload)
        {
            try
            {
                var jsonpayload = Utils.JsonUtil.GetJsonWithPollerId(payload);
                var queryParameters = new Dictionary<string, string>();
                var response = await _agentRestService.ExecutePatchRequestR(Shared.Token, $"/os_deployment/poller/installation/{id}", jsonpayload, queryParameters);
                return StatusCode((int)response.StatusCode, string.IsNullOrEmpty(response?.Content) ? null : JsonDocument.Parse(response?.Content).RootElement);
            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>
        /// DisableRequestSizeLimit lifts the body size cap because the raw request body is the
        /// image itself, not a multipart form.
        /// </summary>
        [HttpPost("poller/osimages/upload")]
        [DisableRequestSizeLimit]
        public async Task<IActionResult> UploadOSImage()
        {
            var dispositionHeader = Request.Headers["Content-Disposition"].ToString();
            // The name comes from the filename= segment of Content-Disposition: attachment;
            // filename="win.iso" yields win.iso once the quotes are trimmed. Only the text between
            // the first and second = is kept, and a filename*= segment does not match.
            string fileName = dispositionHeader
                .Split(';')
                .FirstOrDefault(x => x.Trim().StartsWith("filename="))
                ?.Split('=')[1]
                .Trim('"');
            // A missing header or a missing filename segment gives null here, so the request is
            // rejected before anything is written to disk.
            if (string.IsNullOrEmpty(fileName))
                return BadRequest("File name missing");
            // GetFileName drops directory parts, so ..\x.iso becomes x.iso and the file lands
            // inside the new folder.
            fileName = Path.GetFileName(fileName);
            // Each upload gets a fresh GUID folder, so two uploads with the same file name do not
            // overwrite each other.
            var folderId = Guid.NewGuid().ToString();
            var uploadDir = Path.Combine(Shared.OSIMAGEPATH, folderId);
            Directory.CreateDirectory(uploadDir);
            var filePath = Path.Combine(uploadDir, fileName);
            // FileMode.Create truncates an existing file and FileShare.None blocks other access
            // during the write. The 81920-byte buffer with async I/O copies the body through
            // without holding it all in memory.
            using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 81920, useAsync: true))
            {
                await Request.Body.CopyToAsync(stream);
            }
            var response = new
            {
                folderId = folderId,
                fileName = fileName ,
                filePath = filePath,
            };
            return Ok(response);
        }

        /// <summary>
        /// The method writes straight to Response instead of returning a result, so status lines,
        /// dism output and errors reach the client as text/plain while the job runs.
        /// </summary>
        [HttpGet("poller/buildpxe")]
        public async Task BuildPXE()
        {
            Response.ContentType = "text/plain";
            string mountDir = string.Empty;
            bool mounted = false;
            try
            {
                string pxepath = string.Empty;
                // CheckPXE reports whether PXE is available and fills pxepath by ref; when it is
                // not available, the request ends with a single message.
                bool pxeAvailable = Shared.CheckPXE(ref pxepath);
                if (!pxeAvailable)
                {
                    await Response.WriteAsync("PXE Not available.\n");
                    return;
                }

                string wimFile = Path.Combine(pxepath, @"Boot\boot.wim");
                // The mount folder is named mnt_ plus the UTC time as yyyyMMddHHmmss, so two runs
                // in the same second share one name.
                mountDir = Path.Combine(pxepath, $"mnt_{DateTime.Now.ToUniversalTime():yyyyMMddHHmmss}");
                // An existing folder with that name is unmounted with /discard before reuse, so a
                // leftover mount is not mounted over.
                if (Directory.Exists(mountDir))
                {
                    var unmountCommand = $"dism /unmount-wim /mountdir:\"{mountDir}\" /discard";
                    await RunProcessAndStreamOutput("cmd.exe", "/c " + unmountCommand);
                }
                if (!Directory.Exists(mountDir))
                {
                    Directory.CreateDirectory(mountDir);
                }
                // Index 1 of boot.wim is mounted. RunProcessAndStreamOutput does not throw on a
                // non-zero dism exit code, so mounted becomes true even if the mount failed, and
                // the finally block then tries to unmount.
                var mountCommand = $"dism /mount-wim /wimfile:\"{wimFile}\" /index:1 /mountdir:\"{mountDir}\"";
                await RunProcessAndStreamOutput("cmd.exe", "/c " + mountCommand);
                mounted = true;

                var OSDAppexe = Path.Combine(pxepath, "OSDApp.exe");
                // Returning here still runs the finally block, which discards the mount and
                // deletes the folder.
                if (!System.IO.File.Exists(OSDAppexe))
                {
                    await Response.WriteAsync("OSDApp.exe not found.\n");
                    return;
                }
                System.IO.File.Copy(OSDAppexe, Path.Combine(mountDir, @"Windows\System32\OSDApp.exe"), true);

                // /commit writes the changed image back into boot.wim. Clearing mounted afterwards
                // stops the finally block from issuing a second, discarding unmount.
                var unmountAndCommit = $"dism /unmount-wim /mountdir:\"{mountDir}\" /commit";
                await RunProcessAndStreamOutput("cmd.exe", "/c " + unmountAndCommit);
                mounted = false;

                await Response.WriteAsync("Success\n");
            }
            catch (Exception ex)
            {
                // Errors arrive as body text, because earlier writes may already have sent the 200
                // status and headers.
                await Response.WriteAsync("Error: " + ex.Message + "\n");
            }
            finally
            {
                // Unmount an image left mounted, then cleanup mount directory if exists
                if (mounted)
                {
                    // This runs only while mounted is still true, that is after an exception or
                    // early return between mount and commit, so those changes are thrown away.
                    await RunProcessAndStreamOutput("cmd.exe", $"/c dism /unmount-wim /mountdir:\"{mountDir}\" /discard");
                }
                if (Directory.Exists(mountDir))
                {
                    try
                    {
                        // The delete is recursive, and any failure is swallowed so that cleanup
                        // does not replace the outcome already written.
                        Directory.Delete(mountDir, true);
                    }
                    catch (Exception) { }
                }
                await Response.Body.FlushAsync();
            }
        }
        /// <summary>
        /// Starts one process and relays each stdout line, and each stderr line prefixed ERROR:, to
        /// the response. It then waits for exit and writes a non-zero exit code as text instead of
        /// throwing, so callers cannot detect failure from it.
        /// </summary>
        private async Task RunProcessAndStreamOutput(string fileName, string arguments)
        {
            var procStartInfo = new ProcessStartInfo(fileName, arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                Verb = "runas"
            };
            using (var proc = new Process { StartInfo = procStartInfo, EnableRaisingEvents = true })
            {
                proc.OutputDataReceived += (sender, e) =>
                {
                    if (e.Data != null)
                    {
                        // Output and error events fire on separate threads. Locking on proc
                        // serialises the blocking writes, so two lines never write to the response
                        // body at once.
                        lock (proc)
                        {
                            Response.WriteAsync(e.Data + "\n").GetAwaiter().GetResult();
                        }
                    }
                };
                proc.ErrorDataReceived += (sender, e) =>
                {
                    if (e.Data != null)
                    {
                        lock (proc)
                        {
                            Response.WriteAsync("ERROR: " + e.Data + "\n").GetAwaiter().GetResult();
                        }
                    }
                };
                proc.Start();
                // Asynchronous line reading can begin only after Start. Both streams are read so
                // that neither pipe fills up and stalls the process.
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();

                await proc.WaitForExitAsync();
                if (proc.ExitCode != 0)
                {
                    await Response.WriteAsync($"Process exited with code {proc.ExitCode}\n");
                }
                await Response.Body.FlushAsync();
            }
        }

    }
}
