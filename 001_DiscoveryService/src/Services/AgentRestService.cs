/*
 * Sends REST requests to the server through RestSharp: two methods fetch OAuth tokens, and the
 * rest run authorized GET, POST or PATCH calls, download content or upload files. Most public
 * request methods reject an empty token, then go through ExecuteRequestAsync or
 * ExecuteRequestAsyncWithHeaders, which build a fresh RestClient against Configuration.ServerURL
 * with JSON, token, Host and pollerId headers. IsValidResponse then judges the reply and also
 * writes Shared.IsServerReachable, so each checked call refreshes that shared flag, while the
 * token and upload methods leave it alone. Failures are logged and turned into empty arrays, empty
 * strings or null responses instead of exceptions reaching the caller.
 */
using DiscoveryService.Controllers;
using Newtonsoft.Json;
using RestSharp;
using static DiscoveryService.Shared;
using System;
using System.Collections.Generic;
using System.Net;

namespace DiscoveryService.Services
    {
    /// <summary>
    /// This class will act as a proxy to make REST requests to server.
    /// </summary>
    public class AgentRestService
        {
        /// <summary>
        /// 180000 ms is 180 seconds, or three minutes, per request; it applies to the token and
        /// JSON calls, while the upload methods set Int32.MaxValue instead.
        /// </summary>
        private int REQUESTS_TIMEOUT_MILLISECONDS = 180000;

        /// <summary>
        /// Posts a client-credentials grant to /oauth/token on the given server, passing the
        /// caller's Authorization value as is. The raw response goes back unchecked and
        /// Shared.IsServerReachable is not touched, so the caller must read the status and body
        /// itself.
        /// </summary>
        internal IRestResponse GetAgentToken(string serverurl, string authorization)
            {
            string resource = "/oauth/token";

            Logger.Info("Requesting auth token from server");
            var client = new RestClient(serverurl);
            var request = new RestRequest(resource, Method.POST) { RequestFormat = DataFormat.Json, Timeout = REQUESTS_TIMEOUT_MILLISECONDS };

            request.AddHeader("Authorization", authorization);
            request.AddHeader("content-type", "application/json");
            // The grant type here is fixed, unlike GetToken, where the caller supplies it.
            request.AddParameter("grant_type", @"client_credentials");

            IRestResponse response = client.Execute(request);
            return response;
            }

        /// <summary>
        /// Same token call as GetAgentToken, but the Authorization value comes from hdata and the
        /// grant type from data, so a password grant can also be sent. The response is returned
        /// without any status check.
        /// </summary>
        internal IRestResponse GetToken(string serverurl, HeaderData hdata, TokenRequest data)
            {
            string resource = "/oauth/token";

            Logger.Info("Requesting auth token from server");
            var client = new RestClient(serverurl);
            var request = new RestRequest(resource, Method.POST) { RequestFormat = DataFormat.Json, Timeout = REQUESTS_TIMEOUT_MILLISECONDS };

            request.AddHeader("Authorization", hdata.AuthorizationToken);
            request.AddHeader("content-type", "application/json");
            request.AddParameter("grant_type", data.GrantType);

            // The comparison is exact and case-sensitive, so a grant type of "Password" would be
            // sent without the username and password fields.
            if (data.GrantType == "password")
                {
                request.AddParameter("username", data.Username);
                request.AddParameter("password", data.Password);
                }

            IRestResponse response = client.Execute(request);
            return response;
            }

        /// <summary>
        /// Runs a GET on apiUrl relative to Configuration.ServerURL and returns the body bytes only
        /// when IsValidResponse accepts the status; every other path ends in an empty array.
        /// </summary>
        public async System.Threading.Tasks.Task<byte[]> DownloadAgentBuild(string agentToken, string apiUrl)
            {
            try
                {
                // Only the exact empty string is rejected here; a null token is not equal to ""
                // and goes on to the request.
                if (agentToken != "")
                    {
                    Logger.Info("Making a DownloadAgentBuild request to server");
                    try
                        {
                            // ExecuteRequestAsync catches its own exceptions and returns null, and
                            // IsValidResponse treats null as failure, so an error in the request
                            // usually ends at the empty array below rather than in this catch.
                            var response = await this.ExecuteRequestAsync(agentToken, Configuration.ServerURL, apiUrl, Method.GET);

                            if (IsValidResponse(response))
                                {
                                return response.RawBytes;
                                }
                        }
                    catch (Exception)
                        {
                        Logger.Error("Could not get headers from server, will not perform DownloadAgentBuild request");
                        }

                    }
                else
                    {
                    Logger.Error("Could not get agent token from Agent, will not perform DownloadAgentBuild request");
                    }
                }
            catch (Exception ex)
                {
                Logger.Error("Error while Downloading Agent Build. Error : ", ex);
                }

            // Reached on an empty token, a null response, a status outside the accepted list, or
            // an exception; a 204 reply with no body also yields an empty array through the return
            // above, so callers see the same result for both.
            return new byte[0];
            }

        /// <summary>
        /// Same GET flow as DownloadAgentBuild, but returns the response text that RestSharp
        /// decoded from the body, and string.Empty on every failure path, including exceptions
        /// caught by the empty outer handler.
        /// </summary>
        public async System.Threading.Tasks.Task<string> DownloadXmlReturnString(string agentToken, string apiUrl)
            {
            try
                {
                if (agentToken != "")
                    {
                    Logger.Info("Making a DownloadAgentBuild request to server");
                    try
                        {
                        var response = await this.ExecuteRequestAsync(agentToken, Configuration.ServerURL, apiUrl, Method.GET);
                        if (IsValidResponse(response))
                            {
                            return response.Content;
                            }
                        }
                    catch (Exception)
                        {
                        Logger.Error("Could not get headers from server, will not perform DownloadAgentBuild request");
                        }
                    }
                else
                    {
                    Logger.Error("Could not get headers from server, will not perform DownloadAgentBuild request");
                    }
                }
            catch (Exception)
                {
                }

            return string.Empty;
            }

        /// <summary>
        /// Sends a POST with no body and returns the response bytes. An empty array means either
        /// failure or an empty reply.
        /// </summary>
        public async System.Threading.Tasks.Task<byte[]> DownloadPostRequest(string agentToken, string apiUrl)
            {
            try
                {
                if (agentToken != "")
                    {
                    Logger.Info("Making a DownloadAgentBuild request to server");
                    try
                        {
                            // No data argument is passed, so no request body is added and only the
                            // fixed headers go with the POST.
                            var response = await this.ExecuteRequestAsync(agentToken, Configuration.ServerURL, apiUrl, Method.POST);
                            if (IsValidResponse(response))
                                {
                                return response.RawBytes;
                                }
                        }
                    catch (Exception)
                        {
                        Logger.Error("Could not get headers from server, will not perform DownloadAgentBuild request");
                        }
                    }
                else
                    {
                    Logger.Error("Could not get headers from server, will not perform DownloadAgentBuild request");
                    }
                }
            catch (Exception)
                {
                }

            return new byte[0];
            }

        /// <summary>
        /// Sends a GET whose body carries the payload: a string goes out unchanged, and any other
        /// object is serialized to JSON by ExecuteRequestAsync. The bytes come back only for an
        /// accepted status, otherwise an empty array.
        /// </summary>
        public async System.Threading.Tasks.Task<byte[]> DownloadWithPayload(string agentToken, string apiUrl, object payload)
            {
            try
                {
                if (agentToken != "")
                    {
                    Logger.Info("Making a Download request to server");
                    // string.Format calls the payload's ToString, so an object that does not
                    // override it logs its type name rather than its contents.
                    Logger.Debug(string.Format("Download request Input : {0}", payload));
                    try
                        {
                        var response = await this.ExecuteRequestAsync(agentToken, Configuration.ServerURL, apiUrl, Method.GET, payload);

                        if (IsValidResponse(response))
                            {
                            return response.RawBytes;
                            }
                        }
                    catch (Exception)
                        {
                        Logger.Error("Could not get headers from server, will not perform Download request");
                        }

                    }
                else
                    {
                    Logger.Error("Could not get headers from server, will not perform Download request");
                    }
                }
            catch (Exception)
                {
                }

            return new byte[0];
            }

        /// <summary>
        /// Unlike the Download methods, this returns the raw IRestResponse, so callers also receive
        /// non-success replies and can read their status codes. It is null only when the token is
        /// empty or when the request helper caught an exception. IsValidResponse here only decides
        /// whether the body is logged, but it still updates Shared.IsServerReachable.
        /// </summary>
        public async System.Threading.Tasks.Task<IRestResponse> ExecuteGetRequestR(string agentToken, string apiUrl, object payload = null, Dictionary<string, string> headers = null)
            {
            IRestResponse response = null;

            if (agentToken != "")
                {
                Logger.Info("Making a Get request to server");
                // The payload is serialized for the log, so a null payload is logged as the text
                // null.
                Logger.Debug("Get request Input : " + JsonConvert.SerializeObject(payload));

                try
                    {
                    // A non-null dictionary selects the helper that adds those extra headers after
                    // the fixed ones; null uses the plain helper.
                    if (headers != null)
                        {
                        response = await ExecuteRequestAsyncWithHeaders(agentToken, Configuration.ServerURL, apiUrl, Method.GET, headers, payload);
                        }
                    else
                        {
                        response = await ExecuteRequestAsync(agentToken, Configuration.ServerURL, apiUrl, Method.GET, payload);
                        }

                    if (IsValidResponse(response))
                        {
                        Logger.Info("Get request sent to server. Response '" + response.Content + "'");
                        }
                    }
                catch (Exception)
                    {
                    Logger.Error("Could not get headers from server, will not perform Get request");
                    }
                }
            else
                {
                Logger.Error("Could not get headers from server, will not perform Get request");
                }

            return response;
            }

        /// <summary>
        /// POST counterpart of ExecuteGetRequestR, with the same null and raw-response rules. The
        /// debug line logs the payload through ToString instead of serializing it, and adds the
        /// target URL.
        /// </summary>
        public async System.Threading.Tasks.Task<IRestResponse> ExecutePostRequestR(string agentToken, string apiUrl, object payload = null, Dictionary<string, string> headers = null)
            {
            IRestResponse response = null;

            if (agentToken != "")
                {
                Logger.Info("Making a Command Post request to server");
                Logger.Debug($"Command Post request Input : {payload} URL '{apiUrl}'.");

                try
                    {
                    if (headers != null)
                        {
                        response = await ExecuteRequestAsyncWithHeaders(agentToken, Configuration.ServerURL, apiUrl, Method.POST, headers, payload);
                        }
                    else
                        {
                        response = await ExecuteRequestAsync(agentToken, Configuration.ServerURL, apiUrl, Method.POST, payload);
                        }

                    if (IsValidResponse(response))
                        {
                        string resp = response.Content;
                        Logger.Info("Command request sent to server. Response '" + resp + "' ");
                        }
                    }
                catch (Exception)
                    {
                    Logger.Error("Could not get Token from Agent, will not perform Command Post request");
                    }
                }
            else
                {
                Logger.Error("Could not get Token from Agent, will not perform Command Post request");
                }

            return response;
            }

        /// <summary>
        /// PATCH counterpart of ExecutePostRequestR. payload has no default value, but null is
        /// still accepted and then sends no body.
        /// </summary>
        public async System.Threading.Tasks.Task<IRestResponse> ExecutePatchRequestR(string agentToken, string apiUrl, object payload, Dictionary<string, string> headers = null)
            {
            IRestResponse response = null;

            if (agentToken != "")
                {
                Logger.Info("Making a Command Patch request to server");
                Logger.Debug($"Command Patch request Input : {payload}");

                try
                    {
                    if (headers != null)
                        {
                        response = await ExecuteRequestAsyncWithHeaders(agentToken, Configuration.ServerURL, apiUrl, Method.PATCH, headers, payload);
                        }
                    else
                        {
                        response = await ExecuteRequestAsync(agentToken, Configuration.ServerURL, apiUrl, Method.PATCH, payload);
                        }

                    if (IsValidResponse(response))
                        {
                        string resp = response.Content;
                        Logger.Info("Command Patch request sent to server. Response '" + resp + "'");
                        }
                    }
                catch (Exception)
                    {
                    Logger.Error("Could not get Token from Agent, will not perform Command Patch request");
                    }
                }
            else
                {
                Logger.Error("Could not get Token from Agent, will not perform Command Patch request");
                }

            return response;
            }

        /// <summary>
        /// Builds one request with the fixed headers and an optional JSON body, sends it and
        /// returns the response. Any exception, for example from GetHostName on a malformed server
        /// URL, is caught and turns into a null result. client.Execute is a blocking call, so
        /// awaiting this method returns only after the whole exchange has finished.
        /// </summary>
        private async System.Threading.Tasks.Task<IRestResponse> ExecuteRequestAsync(string agentToken, string serverurl, string location, Method method, object data = null)
            {
            IRestResponse response = null;

            try
                {
                var client = new RestClient(serverurl);
                var request = new RestRequest(location, method) { RequestFormat = DataFormat.Json, Timeout = REQUESTS_TIMEOUT_MILLISECONDS };

                request.AddHeader("content-type", "application/json");
                request.AddHeader("authorization", agentToken);
                request.AddHeader("cache-control", "no-cache");
                // Uri.Host gives the host name without scheme, port or path, so a server URL that
                // carries a port still sends only the bare host name here.
                request.AddHeader("Host", GetHostName(serverurl));
                // PollerId is read from Shared for every request, so all calls carry whatever
                // value it holds at send time.
                request.AddHeader("pollerId", Convert.ToString(Shared.PollerId));

                if (data != null)
                    {
                    // An exact type check: a string is taken as ready-made JSON and sent
                    // unchanged, while anything else is serialized by Newtonsoft, so new { id = 5
                    // } becomes {"id":5}.
                    if (data.GetType() == typeof(string))
                        {
                        request.AddParameter("application/json", data, ParameterType.RequestBody);
                        }
                    else
                        {
                        request.AddParameter("application/json", JsonConvert.SerializeObject(data), ParameterType.RequestBody);
                        }
                    }

                response = client.Execute(request);

                // A 401 is only logged; the response is still returned, and this class neither
                // retries nor fetches a new token.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                    Logger.Error($"UnAuthorized code while executing request {serverurl}/{location}.");
                    }
                }
            catch
                {
                }

            return response;
            }

        /// <summary>
        /// Same as ExecuteRequestAsync, with the caller's headers added after the fixed ones.
        /// headers must not be null; the public callers only pass it when it is non-null, and a
        /// null here would make the foreach throw, which the catch turns into a null response.
        /// </summary>
        private async System.Threading.Tasks.Task<IRestResponse> ExecuteRequestAsyncWithHeaders(string agentToken, string serverurl, string location, Method method, Dictionary<string, string> headers, object data = null)
            {
            IRestResponse response = null;

            try
                {
                var client = new RestClient(serverurl);
                var request = new RestRequest(location, method) { RequestFormat = DataFormat.Json, Timeout = REQUESTS_TIMEOUT_MILLISECONDS };

                request.AddHeader("content-type", "application/json");
                request.AddHeader("authorization", agentToken);
                request.AddHeader("cache-control", "no-cache");
                request.AddHeader("Host", GetHostName(serverurl));
                request.AddHeader("pollerId", Convert.ToString(Shared.PollerId));

                foreach (string key in headers.Keys)
                    {
                    request.AddHeader(key, headers[key]);
                    }

                if (data != null)
                    {
                    if (data.GetType() == typeof(string))
                        {
                        request.AddParameter("application/json", data, ParameterType.RequestBody);
                        }
                    else
                        {
                        request.AddParameter("application/json", JsonConvert.SerializeObject(data), ParameterType.RequestBody);
                        }
                    }

                response = client.Execute(request);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                    Logger.Error($"UnAuthorized code while executing request {serverurl}/{location}.");
                    }
                }
            catch
                {
                }

            return response;
            }

        /// <summary>
        /// new Uri throws on a relative or malformed URL; both request helpers call this inside
        /// their try block, so that error becomes a null response.
        /// </summary>
        private string GetHostName(string url)
            {
            var uri = new Uri(url);
            return uri.Host;
            }

        /// <summary>
        /// Accepts exactly 200, 201, 202, 203, 204, 205 and 206; a null response and every other
        /// status, including other 2xx codes and redirects, count as failure.
        /// </summary>
        private bool IsValidResponse(IRestResponse response)
            {
            bool isValidResponse = false;
            if (response != null)
                {
                if ((response.StatusCode == HttpStatusCode.OK) || (response.StatusCode == HttpStatusCode.Created) ||
                   (response.StatusCode == HttpStatusCode.Accepted) || (response.StatusCode == HttpStatusCode.NonAuthoritativeInformation) ||
                   (response.StatusCode == HttpStatusCode.NoContent) || (response.StatusCode == HttpStatusCode.ResetContent) ||
                   (response.StatusCode == HttpStatusCode.PartialContent))
                    {
                    isValidResponse = true;
                    }
                }

            // The flag is written on every call, so an answered error such as 404 or 500 sets
            // Shared.IsServerReachable to false just as a missing response does.
            Shared.IsServerReachable = isValidResponse;
            return isValidResponse;
            }

        /// <summary>
        /// Posts fileContent as a multipart form field named file with MIME type video/webm, using
        /// Configuration.ServerURL and no timeout limit beyond Int32.MaxValue milliseconds. It
        /// neither checks the token nor calls IsValidResponse, so the shared reachability flag
        /// stays unchanged. Returns the body only for status 200 exactly, and string.Empty
        /// otherwise, even for 201.
        /// </summary>
        internal async System.Threading.Tasks.Task<object> UploadFileToServer(string agentToken, string apiUrl, string fileName, byte[] fileContent)
            {
            try
                {
                var client = new RestClient(Configuration.ServerURL);
                var request = new RestRequest(apiUrl, Method.POST) { Timeout = Int32.MaxValue };
                request.AddHeader("authorization", agentToken);
                request.AddHeader("Content-Type", "multipart/form-data");
                request.AddFile("file", fileContent, fileName, "video/webm");

                var response = client.Execute(request);
                // Status and body are logged before the status check, so failed uploads are
                // recorded too.
                Logger.Info($"Upload file to server {response.StatusCode}, {response.Content}.");
                if (response.StatusCode == HttpStatusCode.OK)
                    {
                    return response.Content;
                    }
                }
            catch (Exception)
                {
                }
            return string.Empty;
            }

        /// <summary>
        /// Overload that also sends filePath as a filepath query-string parameter and labels the
        /// file part multipart/form-data instead of video/webm; the return rules are the same as
        /// the other overload.
        /// </summary>
        internal async System.Threading.Tasks.Task<object> UploadFileToServer(string agentToken, string apiUrl, string fileName, byte[] fileContent, string filePath)
            {
            try
                {
                var client = new RestClient(Configuration.ServerURL);
                var request = new RestRequest(apiUrl, Method.POST) { Timeout = Int32.MaxValue };
                request.AddHeader("authorization", agentToken);
                request.AddHeader("Content-Type", "multipart/form-data");
                request.AddParameter("filepath", filePath, ParameterType.QueryString);
                request.AddFile("file", fileContent, fileName, "multipart/form-data");

                // Logs the byte count from LongLength before sending, so the size is recorded even
                // if the request then fails.
                Logger.Info($"Uploading file '{fileName}' size {fileContent.LongLength} at '{filePath}' to server.");
                var response = client.Execute(request);
                Logger.Info($"Upload file to server {response.StatusCode}, {response.Content}.");
                if (response.StatusCode == HttpStatusCode.OK)
                    {
                    return response.Content;
                    }
                }
            catch (Exception)
                {
                }
            return string.Empty;
            }

        /// <summary>
        /// The HTTP method and optional body are chosen by the caller, with GET and no body by
        /// default. The response is returned both when IsValidResponse accepts it and when it does
        /// not, so a non-null result may still carry an error status. Null comes back only for an
        /// empty token or when the helper caught an exception, and the caller must check
        /// StatusCode.
        /// </summary>
        public async System.Threading.Tasks.Task<IRestResponse> DownloadFileFromServer(string agentToken, string apiUrl, Method method = Method.GET, object data = null)
            {
            IRestResponse response = null;
            try
                {
                if (agentToken != "")
                    {
                    Logger.Info("Making a file download request to server");
                    try
                        {
                        response = await this.ExecuteRequestAsync(agentToken, Configuration.ServerURL, apiUrl, method, data);
                        // The return inside this branch gives the same value as the return at the
                        // end, so this check mainly serves to update Shared.IsServerReachable.
                        if (IsValidResponse(response))
                            {
                            return response;
                            }

                        }
                    catch (Exception)
                        {
                        Logger.Error("Could not get headers from server, will not perform file download request");
                        }

                    }
                else
                    {
                    Logger.Error("Could not get agent token from Agent, will not perform file download request");
                    }
                }
            catch (Exception ex)
                {
                Logger.Error("Error while file download. Error : ", ex);
                }
            return response;
            }
        }
    }
