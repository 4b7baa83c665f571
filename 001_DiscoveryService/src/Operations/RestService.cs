/*
 * Wraps the server's HTTP API for the poller: each wrapper builds a path under a server URL, sends
 * it through one of three private senders (plain JSON body, JSON body with a caller timeout and
 * optional streamed reply, or compressed body), checks the status with IsValidResponse, and then
 * deserializes the reply into a DTO, returns a flag or writes bytes to disk. Requests from the
 * senders carry the bearer string kept in Shared.Token, which GetToken fills, plus Shared.PollerId
 * as a header, and IsValidResponse writes Shared.IsServerReachable after every check. The senders
 * call GetToken again on a 401 and wait inside CheckForStatus_429 on a 429, so calls are
 * synchronous and can block the calling thread for tens of seconds. Many wrappers catch exceptions
 * and fall back to an empty, null or false result, while others, such as the build and version
 * downloads, let exceptions reach the caller.
 */
namespace DiscoveryService.Operations
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using RestSharp;
    using RestSharp.Serializers;
    using global::DiscoveryService.DTO;
    using System.IO;
    using System.Net.NetworkInformation;
    using global::DiscoveryService;
    using global::DiscoveryService.Utils;
    using System.Net;
    using System.Net.Sockets;

    public class RestService
    {
        public bool IsAlive { get; set; }
        public string IPADDRESS { get; set; }
        public string PORT { get; set; }
        /// <summary>
        /// Thirty minutes (1,800,000 ms), used only by UploadPollerLogs, which sends a whole zip
        /// file in one request.
        /// </summary>
        private const int LOG_UPLOAD_TIMEOUT_MILLISECONDS = 1800000;
        /// <summary>
        /// Three minutes (180,000 ms), applied to the token request and to every send through
        /// ExecuteRequest and ExecuteRequestCBOR; ExecuteRequestWithTimeOut takes its timeout from
        /// the caller instead.
        /// </summary>
        private int REQUESTS_TIMEOUT_MILLISECONDS = 180000;

        public string APIURL
        {
            get
            {
                return string.Format("http://{0}:{1}", IPADDRESS, PORT);
            }
        }

        /// <summary>
        /// Obtains a client-credentials token and stores it in Shared.Token, which each sender
        /// copies into its Authorization header. The senders also call it whenever a request comes
        /// back 401, so it can run in the middle of another request's retry loop. It returns
        /// without touching Shared.Token when the reply is neither accepted, 401 nor 429, and gives
        /// up on 401 once the shared Connected counter has reached 3.
        /// </summary>
        public void GetToken(string serverurl)
        {
            string location = "/oauth/token";
            // Loops again only for the 401 back-off (at most three 401 replies before giving up,
            // fewer if Connected is already above zero) and for 429 replies, which repeat for as
            // long as the server keeps answering 429; every other outcome reaches the break at the
            // end.
            while (true)
            {
                Shared.Logger.Info("Requesting auth token from server");

                var client = new RestClient(serverurl);
                var request = new RestRequest(location, Method.POST);
                request.RequestFormat = DataFormat.Json;
                request.Timeout = REQUESTS_TIMEOUT_MILLISECONDS;
                request.AddHeader("content-type", "application/json");
                request.AddParameter("grant_type", "client_credentials");
                // The Basic credential is taken preformatted from Shared.Configuration.SecureAuth;
                // this method adds only the scheme prefix.
                request.AddHeader("Authorization", "Basic " + Shared.Configuration.SecureAuth);

                IRestResponse response = client.Execute(request);
                // 401 replies are counted in Shared.Configuration.Connected, which is shared
                // configuration state rather than a local, so the count carries over between calls
                // and this method never resets it, not even after a successful token.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // The counter is capped at 3; once it is there, the final branch below returns
                    // on the first 401 of any later call without waiting.
                    if (Shared.Configuration.Connected < 3)
                        Shared.Configuration.Connected = Shared.Configuration.Connected + 1;
                    // Trace from Connected = 0: the first 401 makes it 1 and waits 20 s; the
                    // second makes it 2, writes 2 to the INI file and waits 20 s; the third makes
                    // it 3 and returns, leaving Shared.Token as it was.
                    if (Shared.Configuration.Connected < 2)
                    {
                        Thread.Sleep(20000);
                        continue;
                    }
                    else if (Shared.Configuration.Connected == 2)
                    {
                        // Only the value 2 is persisted to the Configuration section of the INI
                        // file here; the steps to 1 and to 3 change the in-memory value alone.
                        Shared.pConfig.WritetoINI("Configuration", "Connected", Convert.ToString(Shared.Configuration.Connected));

                        Thread.Sleep(20000);
                        continue;
                    }
                    else
                    {
                        // Leaves without a new token; callers that test Shared.Token for emptiness
                        // afterwards see whatever value was there before this call.
                        return;
                    }
                }
                else if (CheckForStatus_429(response))
                {
                    // The 429 wait has already happened inside CheckForStatus_429, so the request
                    // is rebuilt and sent again; there is no limit on these retries.
                    continue;
                }
                // Any status outside IsValidResponse's accepted set, for example a 500, falls
                // through to the break with Shared.Token untouched; the check also records the
                // outcome in Shared.IsServerReachable.
                if (IsValidResponse(response))
                {
                    Shared.Logger.Info("Successfully got auth token from server");
                    // The body must be a JSON object with an access_token member; if the key is
                    // absent the dictionary indexer throws KeyNotFoundException, which is not
                    // caught here and reaches the caller, where the senders catch it in their own
                    // try blocks.
                    IDictionary<string, object> responseData = JsonConvert.DeserializeObject<IDictionary<string, object>>(response.Content);
                    string tkn = Convert.ToString(responseData["access_token"]);
                    // The scheme prefix is stored together with the token, so the senders put
                    // Shared.Token into the Authorization header unchanged.
                    Shared.Token = "Bearer " + tkn;
                }
                break;
            }
        }

        /// <summary>
        /// Sends one JSON request and returns the last reply received, or null if an exception is
        /// thrown before the first Execute returns. A 401 triggers GetToken and one resend with the
        /// new token, and a 429 waits in CheckForStatus_429 and resends without limit. Any
        /// exception inside the loop is caught and discarded, so callers see only a response or
        /// null and must pass it through IsValidResponse.
        /// </summary>
        private IRestResponse ExecuteRequest(string serverurl, string location, Method method, object data = null)
        {
            Shared.Logger.Debug("Request URL : " + serverurl + "/" + location);
            IRestResponse response = null;
            int retryCount = 1;
            try
            {
                // The client and request are rebuilt on every pass so that a token fetched by
                // GetToken after a 401 is picked up by the Authorization header on the resend.
                while (true)
                {
                    var client = new RestClient(serverurl);
                    var request = new RestRequest(location, method);
                    request.RequestFormat = DataFormat.Json;
                    request.Timeout = REQUESTS_TIMEOUT_MILLISECONDS;
                    request.AddHeader("content-type", "application/json");
                    request.AddHeader("authorization", Shared.Token);
                    request.AddHeader("cache-control", "no-cache");
                    // The poller identifies itself on each request through this header, re-read
                    // from Shared.PollerId on every pass.
                    request.AddHeader("pollerId", Convert.ToString(Shared.PollerId));
                    if (data != null)
                    {
                        // The payload is serialized with Json.NET's default settings and sent as
                        // the raw body; with null data no body is added, as for the GET calls.
                        request.AddParameter("application/json", JsonConvert.SerializeObject(data), ParameterType.RequestBody);
                    }
                    response = client.Execute(request);
                    // Trace with retryCount = 1: the first 401 calls GetToken, the test 1 > 0
                    // passes and leaves 0, and the request is resent; a second 401 calls GetToken
                    // again, 0 > 0 fails (leaving -1), the thread sleeps 20 s and the loop breaks,
                    // returning that 401. A request is therefore sent at most twice because of
                    // 401s.
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        GetToken(serverurl);
                        if (retryCount-- > 0) continue;
                        // Reached only after the second 401; after the pause, control falls to the
                        // break below instead of retrying.
                        Thread.Sleep(20000);
                    }
                    else if (CheckForStatus_429(response))
                    {
                        continue;
                    }
                    break;
                }

            }
            catch
            {
            }
            // Either the reply that ended the loop, or null when the first attempt threw before
            // Execute returned; a GetToken failure after a 401, for example, returns that 401
            // reply.
            return response;
        }

        /// <summary>
        /// Same loop and retry rules as ExecuteRequest, but the timeout comes from the caller, an
        /// optional ResponseWriter receives the body stream, and each request asks for the content
        /// from byte 0 onward. PatchSyncRequest passes int.MaxValue so that a large download is not
        /// cut off by the three-minute default.
        /// </summary>
        private IRestResponse ExecuteRequestWithTimeOut(string serverurl, string location, Method method, int timeout, object data = null, Action<Stream> responseWriter = null)
        {
            Shared.Logger.Debug("Request URL : " + serverurl + "/" + location);
            IRestResponse response = null;
            int retryCount = 1;
            try
            {
                while (true)
                {
                    var client = new RestClient(serverurl);
                    var request = new RestRequest(location, method);
                    request.RequestFormat = DataFormat.Json;
                    request.Timeout = timeout;
                    if (responseWriter != null)
                    {
                        // With a writer set, RestSharp hands the response stream to it rather than
                        // buffering the body, so the writer must consume the stream itself.
                        request.ResponseWriter = responseWriter;
                    }
                    request.AddHeader("content-type", "application/json");
                    request.AddHeader("authorization", Shared.Token);
                    request.AddHeader("cache-control", "no-cache");
                    request.AddHeader("pollerId", Convert.ToString(Shared.PollerId));
                    // HttpWebRequest.AddRange(0) adds the header "Range: bytes=0-", asking for the
                    // whole body from the first byte; a server honouring it answers 206 Partial
                    // Content, which IsValidResponse accepts.
                    client.ConfigureWebRequest(r => r.AddRange(0));
                    if (data != null)
                    {
                        request.AddParameter("application/json", JsonConvert.SerializeObject(data), ParameterType.RequestBody);
                    }
                    response = client.Execute(request);
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        GetToken(serverurl);
                        if (retryCount-- > 0) continue;
                        Thread.Sleep(20000);
                    }
                    else if (CheckForStatus_429(response))
                    {
                        continue;
                    }
                    break;
                }

            }
            catch
            {
            }
            return response;
        }

        /// <summary>
        /// Variant of ExecuteRequest for large uploads: the payload is serialized to JSON and then
        /// passed through Utils.Compression.Compress before being set as the body. The 401 and 429
        /// rules are the same, but an exception is logged instead of discarded, and no request URL
        /// is logged here, so callers log it themselves.
        /// </summary>
        private IRestResponse ExecuteRequestCBOR(string serverurl, string location, Method method, object data = null)
        {
            IRestResponse response = null;
            int retryCount = 1;
            try
            {
                while (true)
                {
                    var client = new RestClient(serverurl);
                    var request = new RestRequest(location, method);
                    request.RequestFormat = DataFormat.Json;
                    request.Timeout = REQUESTS_TIMEOUT_MILLISECONDS;
                    request.AddHeader("content-type", "application/json");
                    request.AddHeader("authorization", Shared.Token);
                    request.AddHeader("cache-control", "no-cache");
                    request.AddHeader("pollerId", Convert.ToString(Shared.PollerId));

                    if (data != null)
                    {
                        var serializedContent = JsonConvert.SerializeObject(data);
                        // Serialization and compression sit inside the loop, so a 401 resend
                        // serializes and compresses the payload again.
                        var compressedContent = Utils.Compression.Compress(serializedContent);
                        request.AddParameter("application/json", compressedContent, ParameterType.RequestBody);
                    }
                    response = client.Execute(request);
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        GetToken(serverurl);
                        if (retryCount-- > 0) continue;
                        Thread.Sleep(20000);
                    }
                    else if (CheckForStatus_429(response))
                    {
                        continue;
                    }
                    break;
                }

            }
            catch (Exception ex)
            {
                Shared.Logger.Error("error while executing cbor request. ", ex);
            }
            return response;
        }

        /// <summary>
        /// Looks up SNMP custom properties for one system OID, appended to the path as given. It
        /// returns null, not an empty object, when the request fails, the status is rejected or
        /// deserialization throws, so callers must null-check the result.
        /// </summary>
        internal DTO.SnmpCustomProps GetCustomPropertiesOfScalarAndTabulars(string systemOid)
        {
            Shared.Logger.Info("Making a Fetch Query request for SNMP Data to server");
            DTO.SnmpCustomProps snmpdata = null;
            try
            {
                IRestResponse response = ExecuteRequest(Shared.Configuration.ServerURL, "/asset/snmppropertydevice/sysOid/" + systemOid, Method.GET);
                if (IsValidResponse(response))
                {
                    Shared.Logger.Info($"Fetch Query request sent to server. Response Code '{response.StatusCode}'");
                    snmpdata = JsonConvert.DeserializeObject<SnmpCustomProps>(response.Content);
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while getting SNMP Data", ex);
            }
            return snmpdata;
        }

        /// <summary>
        /// Posts the refresh payload and deserializes the reply into RefreshData. If Shared.Token
        /// is empty, it first tries once to get a token; if that still yields nothing, it waits 20
        /// s, loops, finds no retries left and breaks, returning a default RefreshData. The
        /// GetToken call here sits outside the try block, so its exceptions reach the caller.
        /// </summary>
        public DTO.RefreshData RefreshRequest(Configuration config, object payload)
        {
            DTO.RefreshData refreshData = new RefreshData();
            string responseString = "";
            int retryCount = 1;
            while (true)
            {
                if (Shared.Token.Trim() != "")
                {
                    Shared.Logger.Info("Making a refresh request to server");
                    Shared.Logger.Debug("Refresh Cycle Input : " + JsonConvert.SerializeObject(payload));
                    try
                    {
                        // ExecuteRequest adds its own 401 handling on top of the token check
                        // above, so one refresh can call GetToken up to three times.
                        IRestResponse response = ExecuteRequest(config.ServerURL, "/poller/refresh", Method.POST, payload);
                        if (IsValidResponse(response))
                        {
                            responseString = response.Content;
                            Shared.Logger.Info($"Refresh request sent to server. Response '{responseString}'");
                            // A 204 No Content passes IsValidResponse with an empty body, and
                            // Json.NET returns null for empty input, so the result can be null
                            // instead of the default object.
                            refreshData = JsonConvert.DeserializeObject<RefreshData>(responseString);
                        }
                    }
                    catch (Exception)
                    {
                        Shared.Logger.Error("Could not get headers from server, will not perform refresh request");
                    }
                    // Any attempted request ends the loop, whatever its outcome; only the
                    // missing-token branch loops again.
                    break;
                }
                else
                {
                    Shared.Logger.Error("Could not get headers from server, will not perform config request");
                    // Trace with retryCount = 1: with an empty token the count drops to 0 and
                    // GetToken runs; if a token now exists, the loop restarts straight into the
                    // request, otherwise the thread sleeps 20 s and the next pass finds the count
                    // at 0 and breaks.
                    if (retryCount > 0)
                    {
                        retryCount--;
                        GetToken(config.ServerURL);
                        if (Shared.Token.Trim() != "") continue;
                        Thread.Sleep(20000);
                    }
                    else
                    {
                        break;
                    }
                }
            }
            return refreshData;
        }

        /// <summary>
        /// Fetches the poller configuration with GET, following the same token check, single
        /// GetToken retry, 20 s pause and break rules as RefreshRequest. A failed or rejected
        /// request returns a default PollerConfigData, and an accepted empty body returns null.
        /// </summary>
        public DTO.PollerConfigData GetUpdatedConfig(Configuration config)
        {
            DTO.PollerConfigData configData = new PollerConfigData();
            string responseString = "";
            int retryCount = 1;
            while (true)
            {
                if (Shared.Token.Trim() != "")
                {
                    Shared.Logger.Info("Making a config request to server");
                    try
                    {
                        IRestResponse response = ExecuteRequest(config.ServerURL, "/asset/poller/config", Method.GET);
                        if (IsValidResponse(response))
                        {
                            responseString = response.Content;
                            Shared.Logger.Info($"config request sent to server. Response '{responseString}'");
                            configData = JsonConvert.DeserializeObject<PollerConfigData>(responseString);
                        }
                    }
                    catch (Exception)
                    {
                        Shared.Logger.Error("Could not get headers from server, will not perform refresh request");
                    }
                    break;
                }
                else
                {
                    Shared.Logger.Error("Could not get headers from server, will not perform config request");
                    if (retryCount > 0)
                    {
                        retryCount--;
                        GetToken(config.ServerURL);
                        if (Shared.Token.Trim() != "") continue;
                        Thread.Sleep(20000);
                    }
                    else
                    {
                        break;
                    }
                }
            }
            return configData;
        }
        /// <summary>
        /// Asks the server which targets a command applies to and returns them deserialized, or
        /// null on any failure.
        /// </summary>
        public ResolveCommandTarget ResolveCommandTarget(int commandId)
        {
            ResolveCommandTarget commandTargets = null;
            Shared.Logger.Info($"Making a Resolve command target request to server. Command Id : {commandId}");
            try
            {
                IRestResponse response = ExecuteRequest(Shared.Configuration.ServerURL, $"/poller/command/tagret/{commandId}", Method.GET);
                // response.Content is read before IsValidResponse, so if ExecuteRequest returned
                // null this line throws, the catch below logs it, and the method returns null.
                Shared.Logger.Info($"ResolveCommandTarget request sent to server. Response '{response.Content}'");
                if (IsValidResponse(response))
                {
                    Shared.Logger.Debug($"Request URL : {Shared.Configuration.ServerURL}/poller/command/tagret/{commandId}");
                    commandTargets = JsonConvert.DeserializeObject<ResolveCommandTarget>(response.Content);
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error($"error while performing resolve command target. ", ex);
            }
            return commandTargets;
        }

        /// <summary>
        /// Returns the discovery progress for a poller as a loose dictionary whose nested values
        /// come back as Json.NET token types; an empty dictionary on failure.
        /// </summary>
        public Dictionary<string, object> GetDiscoveryProgress(int pollerId)
        {
            var discoveryProgress = new Dictionary<string, object>();
            Shared.Logger.Info($"Making a Discovery Progress request to server. Poller Id : {pollerId}");
            try
            {
                IRestResponse response = ExecuteRequest(Shared.Configuration.ServerURL, $"/poller/discoveryprogress/{pollerId}", Method.GET);
                Shared.Logger.Info($"Discovery Progress request sent to server. Response '{response.Content}'");
                if (IsValidResponse(response))
                {
                    Shared.Logger.Debug($"Request URL : {Shared.Configuration.ServerURL}/poller/discoveryprogress/{pollerId}\n\tresponse '{response.Content}'");
                    discoveryProgress = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.Content);
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error($"error while performing Discovery Progress Request. ", ex);
            }
            return discoveryProgress;
        }

        /// <summary>
        /// Same as GetDiscoveryProgress, but for the per-address breakdown under /ipaddressdetails;
        /// also returns an empty dictionary on failure.
        /// </summary>
        public Dictionary<string, object> GetDiscoveryProgressDetails(int pollerId)
        {
            var discoveryProgress = new Dictionary<string, object>();
            Shared.Logger.Info($"Making a Discovery Progress Details request to server. Poller Id : {pollerId}");
            try
            {
                IRestResponse response = ExecuteRequest(Shared.Configuration.ServerURL, $"/poller/discoveryprogress/{pollerId}/ipaddressdetails", Method.GET);
                Shared.Logger.Info($"Discovery Progress Details request sent to server. Response '{response.Content}'");
                if (IsValidResponse(response))
                {
                    Shared.Logger.Debug($"Request URL : {Shared.Configuration.ServerURL}/poller/discoveryprogress/{pollerId}/ipaddressdetails");
                    discoveryProgress = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.Content);
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error($"error while performing Discovery Progress Details Request. ", ex);
            }
            return discoveryProgress;
        }

        /// <summary>
        /// Compressed form of ResolveCommandTarget: the reply body is CBOR, read from RawBytes and
        /// converted to a JSON string before the usual deserialization. It returns null on failure
        /// and also when the body is empty, because the empty JSON string deserializes to null.
        /// </summary>
        public ResolveCommandTarget ResolveCommandTargetCompressed(int commandId)
        {
            ResolveCommandTarget commandTargets = null;
            Shared.Logger.Info($"Making a Resolve command target request to server. Command Id : {commandId}");
            try
            {
                IRestResponse response = ExecuteRequest(Shared.Configuration.ServerURL, $"/poller/compressed/command/tagret/{commandId}", Method.GET);
                Shared.Logger.Info($"ResolveCommandTarget request sent to server. Response '{response.Content}'");
                if (IsValidResponse(response))
                {
                    Shared.Logger.Debug($"Request URL : {Shared.Configuration.ServerURL}/poller/compressed/command/tagret/{commandId}");

                    // Decoding starts from the raw bytes rather than response.Content, because
                    // Content is the body read as text and the binary CBOR would not survive that
                    // conversion.
                    string data = GetJsonStringFromCBORObject(response.RawBytes);
                    commandTargets = JsonConvert.DeserializeObject<ResolveCommandTarget>(data);

                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error($"error while performing resolve command target. ", ex);
            }
            return commandTargets;
        }

        //Response Data is now Compressed using CBOR algorithm.
        private string GetJsonStringFromCBORObject(byte[] rawBytes)
        {
            // rawBytes?.Length is null for a null array, and a null compared with > gives false,
            // so null and empty input both return an empty string; malformed CBOR makes
            // DecodeFromBytes throw, which the caller's catch handles.
            if (rawBytes?.Length > 0)
            {
                PeterO.Cbor.CBORObject cborObject = PeterO.Cbor.CBORObject.DecodeFromBytes(rawBytes);
                return cborObject.ToJSONString();
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Asks the server whether a host is already known and returns its assetName, or an empty
        /// string when the reply lacks that member, the status is rejected or anything throws. The
        /// debug log serializes the payload separately from the send, so the data is serialized
        /// twice.
        /// </summary>
        internal string CheckIfHostExist(string ipAddress, object data)
        {
            string hostnameexist = "";
            Shared.Logger.Info("Making a Checkhost Exist request to server.");
            try
            {
                Shared.Logger.Debug("Request URL : " + Shared.Configuration.ServerURL + "/asset/checkHostExist: " + JsonConvert.SerializeObject(data));

                IRestResponse response = ExecuteRequest(Shared.Configuration.ServerURL, "/asset/checkHostExist", Method.POST, data);
                if (IsValidResponse(response))
                {
                    Shared.Logger.Info($"Checkhostexist request sent to server. Response '{response.Content}'");
                    // JObject.Parse throws if the body is not a JSON object, for example an empty
                    // 204 body; that lands in the catch and the result stays empty.
                    JObject json = JObject.Parse(response.Content);
                    if (json.ContainsKey("assetName"))
                    {
                        JToken hostname = json["assetName"];
                        if (hostname != null)
                        {
                            hostnameexist = Convert.ToString(hostname);
                        }
                    }
                }
                else
                {
                    // response.StatusCode is read without a null check, so a null reply throws
                    // here and ends in the catch below instead of this log line.
                    Shared.Logger.Info($"Check Host Exist Response : status Code : {response.StatusCode} \t  Message : {response?.ErrorMessage}");
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Could not get headers from server, will not perform IPData request", ex);
            }
            return hostnameexist;
        }

        /// <summary>
        /// Posts IP data and returns the reply deserialized as ResolveCommandTarget, typed as
        /// object; null when the request fails or the status is rejected.
        /// </summary>
        internal object InsertIPData(IPDataInput ipData)
        {
            dynamic commandTargets = null;
            Shared.Logger.Info("Making a IPData request to server.");
            try
            {
                Shared.Logger.Debug("Request URL : " + Shared.Configuration.ServerURL + "/poller/ipdata Data: " + JsonConvert.SerializeObject(ipData));
                IRestResponse response = ExecuteRequest(Shared.Configuration.ServerURL, "/poller/ipdata", Method.POST, ipData);
                if (IsValidResponse(response))
                {
                    Shared.Logger.Info($"IPData request sent to server. Response '{response.Content}'");
                    commandTargets = JsonConvert.DeserializeObject<ResolveCommandTarget>(response.Content);
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Could not get headers from server, will not perform IPData request", ex);
            }
            return commandTargets;
        }

        /// <summary>
        /// Fetches the query set for an OS, defaulting to "windows", as QueryData items; an empty
        /// list on failure.
        /// </summary>
        public List<QueryData> FetchQueryByOSType(string osType = "windows")
        {
            List<QueryData> queries = new List<QueryData>();
            Shared.Logger.Info($"Making a Fetch Query request to server. OS type : {osType}");
            try
            {
                IRestResponse response = ExecuteRequest(Shared.Configuration.ServerURL, "/poller/queries/" + osType, Method.GET);
                if (IsValidResponse(response))
                {
                    Shared.Logger.Debug($"Request URL : {Shared.Configuration.ServerURL}" + "/poller/queries/" + osType);
                    Shared.Logger.Info($"Fetch Query request sent to server. Response '{response.Content}'");
                    queries = JsonConvert.DeserializeObject<List<QueryData>>(response.Content);
                }
            }
            catch (Exception)
            {
                Shared.Logger.Error("Could not get headers from server, will not perform refresh request");
            }
            return queries;
        }

        /// <summary>
        /// Uses the same /poller/queries/{osType} endpoint as FetchQueryByOSType but deserializes
        /// into LinuxCommand items, so the caller picks the shape through the method it calls; this
        /// method has no default osType.
        /// </summary>
        public List<LinuxCommand> FetchQueryForLinux(string osType)
        {
            List<LinuxCommand> queries = new List<LinuxCommand>();
            Shared.Logger.Info($"Making a Fetch Query request to server. OS type : {osType}");
            try
            {
                Shared.Logger.Info($"Fetch Query request to server : /poller/queries/{osType}");
                IRestResponse response = ExecuteRequest(Shared.Configuration.ServerURL, "/poller/queries/" + osType, Method.GET);
                if (IsValidResponse(response))
                {
                    Shared.Logger.Debug($"Request URL : {Shared.Configuration.ServerURL}" + "/poller/queries/" + osType);
                    Shared.Logger.Info($"Fetch Query request sent to server. Response '{response.Content}'");
                    queries = JsonConvert.DeserializeObject<List<LinuxCommand>>(response.Content);
                }
            }
            catch (Exception)
            {
                Shared.Logger.Error("Could not get headers from server, will not perform refresh request");
            }
            return queries;
        }
        /// <summary>
        /// Fetches the query list from the compressed endpoint: RawBytes passes through
        /// Compression.DeCompress and the resulting JSON string is deserialized. An empty list is
        /// returned on failure, including a decompression error.
        /// </summary>
        public List<QueryData> FetchQueryByOSTypeCompressed(string osType = "windows")
        {
            List<QueryData> queries = new List<QueryData>();
            Shared.Logger.Info($"Making a Fetch Query request to server. OS type : {osType}");
            try
            {
                IRestResponse response = ExecuteRequest(Shared.Configuration.ServerURL, "/poller/queries/compressed/" + osType, Method.GET);
                if (IsValidResponse(response))
                {
                    Shared.Logger.Debug($"Request URL : {Shared.Configuration.ServerURL}" + "/poller/queries/" + osType);

                    var decompressed = Compression.DeCompress(response.RawBytes);
                    queries = JsonConvert.DeserializeObject<List<QueryData>>(decompressed);
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("error while getting data for os type", ex);
            }
            return queries;
        }
        /// <summary>
        /// Downloads the discovery query file and returns its bytes decoded as UTF-8 text, without
        /// parsing; an empty string when the request fails or is rejected.
        /// </summary>
        public string GetOSCommandsData()
        {
            string resp = string.Empty;
            try
            {
                Shared.Logger.Debug($"Making a Command Fetch Request : {Shared.Configuration.ServerURL}" + "/poller/download/discovery/querie/file");
                IRestResponse response = ExecuteRequest(Shared.Configuration.ServerURL, "/poller/download/discovery/querie/file", Method.GET);
                if (IsValidResponse(response))
                {
                    byte[] rawBytes = response.RawBytes;
                    // Encoding.UTF8.GetString does not strip a leading byte order mark, so if the
                    // file has one it stays at the start of the string.
                    resp = System.Text.Encoding.UTF8.GetString(rawBytes);                    
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("error while getting data for os type", ex);
            }
            return resp;
        }
        /// <summary>
        /// Fetches the SNMP mapping data as plain JSON; a failed or rejected request returns a new,
        /// empty SNMPDATA rather than null.
        /// </summary>
        public DTO.SNMPDATA FetchSNMPMapData()
        {
            DTO.SNMPDATA snmpdata = new SNMPDATA();
            Shared.Logger.Info("Making a Fetch Query request for SNMP Data to server");
            try
            {
                IRestResponse response = ExecuteRequest(Shared.Configuration.ServerURL, "/asset/snmpdata", Method.GET);
                Shared.Logger.Debug($"Request URL : {Shared.Configuration.ServerURL}" + "/asset/snmpdata");
                if (IsValidResponse(response))
                {
                    Shared.Logger.Info($"Fetch Query request sent to server. Response Code '{response.StatusCode}'");
                    snmpdata = JsonConvert.DeserializeObject<DTO.SNMPDATA>(response.Content);
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while getting SNMP Data", ex);
            }
            return snmpdata;
        }

        /// <summary>
        /// Compressed counterpart of FetchSNMPMapData: RawBytes goes through
        /// Utils.Compression.DeCompress before deserialization, and failures likewise return an
        /// empty SNMPDATA.
        /// </summary>
        public DTO.SNMPDATA FetchSNMPMapDataCompressed()
        {
            DTO.SNMPDATA snmpdata = new SNMPDATA();
            Shared.Logger.Info("Making a Fetch Query request for SNMP Data to server");
            try
            {
                IRestResponse response = ExecuteRequest(Shared.Configuration.ServerURL, "/asset/snmpdata/compressed", Method.GET);
                if (IsValidResponse(response))
                {
                    Shared.Logger.Info($"Fetch Query request sent to server. Response Code '{response.StatusCode}'");
                    var decompressed = Utils.Compression.DeCompress(response.RawBytes);
                    snmpdata = JsonConvert.DeserializeObject<DTO.SNMPDATA>(decompressed);
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while getting SNMP Data", ex);
            }
            return snmpdata;
        }

        /// <summary>
        /// Posts discovered data and reports only whether the server accepted it; the reply body is
        /// logged but never parsed.
        /// </summary>
        internal bool DiscoverData(object data)
        {
            bool status = false;
            Shared.Logger.Info("Making a DiscoverData request to server.");
            try
            {
                Shared.Logger.Debug("Request URL : " + Shared.Configuration.ServerURL + "/poller/discoveredData : " + JsonConvert.SerializeObject(data));
                IRestResponse response = ExecuteRequest(Shared.Configuration.ServerURL, "/poller/discoveredData", Method.POST, data);
                if (IsValidResponse(response))
                {
                    status = true;
                    Shared.Logger.Info($"DiscoverData request sent to server. Response '{response.Content}'");
                }
                else
                {
                    // A null response from ExecuteRequest throws on response.Content here, which
                    // the catch turns into a false result.
                    Shared.Logger.Info($"DiscoverData request failed. response value: '{response.Content}'");
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Could not get headers from server, will not perform DisoverData request", ex);
            }
            return status;
        }
        /// <summary>
        /// Tells the server to stop a discovery; the result is true only when the reply status is
        /// in IsValidResponse's accepted set.
        /// </summary>
        internal bool TerminateDiscoverData(object data)
        {
            bool status = false;
            Shared.Logger.Info("Making a DiscoverData request to server.");
            try
            {
                Shared.Logger.Debug("Request URL : " + Shared.Configuration.ServerURL + "/poller/discovery/terminate : " + JsonConvert.SerializeObject(data));
                IRestResponse response = ExecuteRequest(Shared.Configuration.ServerURL, "/poller/discovery/terminate", Method.POST, data);
                if (IsValidResponse(response))
                {
                    status = true;
                    Shared.Logger.Info($"Terminate request sent to server. Response '{response.Content}'");
                }
                else
                {
                    Shared.Logger.Info($"Terminate request failed. response value: '{response.Content}'");
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Could not get headers from server, will not perform Terminate request", ex);
            }
            return status;
        }

        /// <summary>
        /// Posts a bulk update under the given agent progress id, with the id in the path and the
        /// data in the body; true only for an accepted status.
        /// </summary>
        internal bool PushIpDataWithOSDetail(int progressId, object data)
        {
            bool status = false;
            Shared.Logger.Info("Making a IpData of Agent request to server.");
            try
            {
                Shared.Logger.Debug($"Request URL : {Shared.Configuration.ServerURL}/agentprogress/{progressId}/bulkupdate : {JsonConvert.SerializeObject(data)}");
                IRestResponse response = ExecuteRequest(Shared.Configuration.ServerURL, $"/agentprogress/{progressId}/bulkupdate", Method.POST, data);
                if (IsValidResponse(response))
                {
                    status = true;
                    Shared.Logger.Info($"IpData of Agent request sent to server. Response '{response.Content}'");
                }
                else
                {
                    Shared.Logger.Info($"IpData of Agent request failed. response value: '{response.Content}'");
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Could not get headers from server, will not perform PushIpDataWithOSDetail request", ex);
            }
            return status;
        }

        /// <summary>
        /// Same contract as DiscoverData, but sent through ExecuteRequestCBOR to the compressed
        /// endpoint, so the body is compressed JSON; the null-conditional reads keep a null
        /// response from throwing in the logging.
        /// </summary>
        internal bool DiscoverDataCompressed(object data)
        {
            bool status = false;
            Shared.Logger.Info("Making a DiscoverData request to server.");
            try
            {
                // The debug line serializes the whole payload uncompressed, and ExecuteRequestCBOR
                // serializes it again before compressing, which matters for large discovery
                // payloads.
                Shared.Logger.Debug("Request URL : " + Shared.Configuration.ServerURL + "/poller/compressed/discoveredData : " + JsonConvert.SerializeObject(data));
                IRestResponse response = ExecuteRequestCBOR(Shared.Configuration.ServerURL, "/poller/compressed/discoveredData", Method.POST, data);
                Shared.Logger.Debug($"response from Cbor request : {response?.StatusCode}");
                if (IsValidResponse(response))
                {
                    status = true;
                    Shared.Logger.Info($"DiscoverData request sent to server. Response '{response.Content}'");
                }
                else
                {
                    Shared.Logger.Info($"DiscoverData request failed. response value: '{response?.Content}'");
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Could not get headers from server, will not perform DisoverData request", ex);
            }
            return status;
        }

        /// <summary>
        /// Posts CMDB discovery data with the plain JSON sender and reports acceptance as a bool.
        /// </summary>
        internal bool DiscoverDataCMDB(object data)
        {
            bool status = false;
            Shared.Logger.Info("Making a DiscoverData request to server for CMDB.");
            try
            {
                Shared.Logger.Debug($"Request URL : {Shared.Configuration.ServerURL}/poller/discovery/data : {JsonConvert.SerializeObject(data)}");
                // Declaring the response dynamic makes the member reads below and the
                // IsValidResponse call bind at run time; the object is still the IRestResponse, or
                // null, from ExecuteRequest.
                dynamic response = ExecuteRequest(Shared.Configuration.ServerURL, "/poller/discovery/data", Method.POST, data);
                Shared.Logger.Debug($"response from CMDB request : {response?.StatusCode}");
                if (IsValidResponse(response))
                {
                    status = true;
                    Shared.Logger.Info($"DiscoverData of CMDB request sent to server. Response '{response?.Content}'");
                }
                else
                {
                    Shared.Logger.Info($"DiscoverData CMDB request failed. response value: '{response?.Content}'");
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Could not get headers from server, will not perform DisoverData request", ex);
            }
            return status;
        }


        /// <summary>
        /// Uploads a log archive as multipart form data to a path keyed by Shared.PollerId. It
        /// builds its own client instead of using ExecuteRequest, so a 401 brings no token refresh
        /// and a 429 brings no wait: there is one attempt of up to thirty minutes, and the result
        /// is true only for an accepted status. Exceptions are logged by message only and return
        /// false.
        /// </summary>
        internal bool UploadPollerLogs(Configuration config, string zipFilePath)
        {
            bool status = false;
            try
            {
                var client = new RestClient(config.ServerURL);
                string location = $"/poller/logs/upload/{Shared.PollerId}";

                // Create and configure the request
                var request = new RestRequest(location, Method.POST);
                request.Timeout = LOG_UPLOAD_TIMEOUT_MILLISECONDS;
                request.AddHeader("authorization", Shared.Token);
                request.AddHeader("cache-control", "no-cache");
                request.AddHeader("pollerId", Convert.ToString(Shared.PollerId));

                // Add the file parameter so that the file is uploaded as multipart/form-data.
                request.AddFile("file", zipFilePath);
                Shared.Logger.Info($"Uploading poller logs '{zipFilePath}' to server.");
                // Execute the request
                IRestResponse response = client.Execute(request);
                // IsValidResponse also updates Shared.IsServerReachable from this upload's
                // outcome.
                status = IsValidResponse(response);
                Shared.Logger.Info($"Poller log upload responded {response?.StatusCode}.");
            }
            catch (Exception ex)
            {
                Shared.Logger.Error($"Could not upload poller logs to server. {ex.Message}.");
            }
            return status;
        }

        /// <summary>
        /// Reports a command's new state with PATCH. When Shared.Token is empty, nothing is sent
        /// and false is returned, with no attempt to fetch a token first, unlike RefreshRequest.
        /// </summary>
        internal bool UpdateCommandStatus(Configuration config, int commandId, string state)
        {
            bool status = false;
            if (Shared.Token.Trim() != "")
            {
                CommandStatusInput inputData = new CommandStatusInput();
                inputData.state = state;
                Shared.Logger.Info($"Sending Command status to server. command Id : {commandId} \t Status : {inputData.state}");
                try
                {
                    // The body is a CommandStatusInput with only the state set, and the command id
                    // selects the resource in the path.
                    IRestResponse response = ExecuteRequest(config.ServerURL, $"/pollercommand/{commandId}", Method.PATCH, inputData);
                    if (IsValidResponse(response))
                    {
                        status = true;
                        Shared.Logger.Info($"Send Command Status to server data : {inputData.state}. Response '{status}'");
                    }
                }
                catch (Exception ex)
                {
                    Shared.Logger.Error("Could not get headers from server, will not perform command.", ex);
                }
            }
            else
            {
                Shared.Logger.Error("Could not get headers from server, will not perform command status request");
            }
            return status;
        }

        /// <summary>
        /// Overload that also sends a result string alongside the state in a
        /// CommandStatusInputWithResult body; the token check, endpoint and return rules match the
        /// shorter overload.
        /// </summary>
        internal bool UpdateCommandStatus(Configuration config, int commandId, string state, string result)
        {
            bool status = false;
            if (Shared.Token.Trim() != "")
            {
                CommandStatusInputWithResult inputData = new CommandStatusInputWithResult();
                inputData.state = state;
                inputData.result = result;
                Shared.Logger.Info($"Sending Command status to server. command Id : {commandId} \t Status : {inputData.state} Result : {inputData.result}.");
                try
                {
                    IRestResponse response = ExecuteRequest(config.ServerURL, $"/pollercommand/{commandId}", Method.PATCH, inputData);
                    if (IsValidResponse(response))
                    {
                        status = true;
                        Shared.Logger.Info($"Send Command Status to server data : {inputData.state}. Response '{status}'");
                    }
                }
                catch (Exception ex)
                {
                    Shared.Logger.Error("Could not get headers from server, will not perform command.", ex);
                }
            }
            else
            {
                Shared.Logger.Error("Could not get headers from server, will not perform command status request");
            }
            return status;
        }


        /// <summary>
        /// Acknowledges a command list and hands back the raw reply so the caller can inspect
        /// status and body itself; returns null when Shared.Token is empty. There is no try block
        /// here, but ExecuteRequest already catches its own exceptions, so a failed send shows up
        /// as a null or rejected response.
        /// </summary>
        public IRestResponse SendCommandListAck(Configuration config, object payload)
        {
            IRestResponse response = null;
            string responseCommandObj = "";
            if (Shared.Token.Trim() != "")
            {
                Shared.Logger.Info("Making a Command Ack request to server");
                response = ExecuteRequest(config.ServerURL, "/poller/command/ack", Method.POST, payload);
                if (IsValidResponse(response))
                {
                    responseCommandObj = response.Content;
                    Shared.Logger.Info($"Command Ack sent to server. Response : '{responseCommandObj}'");
                }
            }
            else
            {
                Shared.Logger.Info("Failed to get headers Ack won't be send");
            }
            return response;
        }

        /// <summary>
        /// Posts a scan-now command and returns the reply body, or an empty string when there is no
        /// token, the request fails or the status is rejected.
        /// </summary>
        public string ScannowRequest(Configuration config, object payload)
        {
            string responseString = "";
            if (Shared.Token.Trim() != "")
            {
                Shared.Logger.Info("Making a scannow request to server");
                Shared.Logger.Debug(JsonConvert.SerializeObject(payload));

                try
                {
                    IRestResponse response = ExecuteRequest(config.ServerURL, "/agent/command/scannow", Method.POST, payload);
                    if (IsValidResponse(response))
                    {
                        responseString = response.Content;
                        Shared.Logger.Info($"Scannow request sent to server. Response : '{responseString}'");
                    }
                }
                catch (Exception)
                {
                    Shared.Logger.Error("Could not get headers from server, will not perform Scannow request");
                }
            }
            else
            {
                Shared.Logger.Error("Could not get headers from server, will not perform Scannow request");
            }
            return responseString;
        }

        /// <summary>
        /// Accepts only the seven statuses 200 through 206, so 3xx, 4xx and 5xx replies and a null
        /// response all count as failures. The result is also written to Shared.IsServerReachable,
        /// so every check on any path updates that shared flag, and a 404 from a live server marks
        /// it false too.
        /// </summary>
        private bool IsValidResponse(IRestResponse response)
        {
            bool status = false;
            if (response != null)
            {
                if (response.StatusCode == System.Net.HttpStatusCode.OK ||
                    response.StatusCode == System.Net.HttpStatusCode.Created ||
                    response.StatusCode == System.Net.HttpStatusCode.Accepted ||
                    response.StatusCode == System.Net.HttpStatusCode.NonAuthoritativeInformation ||
                    response.StatusCode == System.Net.HttpStatusCode.NoContent ||
                    response.StatusCode == System.Net.HttpStatusCode.ResetContent ||
                    response.StatusCode == System.Net.HttpStatusCode.PartialContent)
                {
                    status = true;
                }
                else
                {
                    // Only rejected statuses are logged; a null response is neither logged nor
                    // told apart from a rejected one.
                    Shared.Logger.Info($"Status code : {response.StatusCode}.");
                }
            }
            return Shared.IsServerReachable = status;
        }

        /// <summary>
        /// Fetches the agent installation query list; an empty list on failure.
        /// </summary>
        public List<AgentInstallationData> GetAgentInstallationQueries()
        {
            List<AgentInstallationData> queries = new List<AgentInstallationData>();
            Shared.Logger.Info("Making a Fetch Query request for Agent Installation Data to server");
            try
            {
                IRestResponse response = ExecuteRequest(Shared.Configuration.ServerURL, "/poller/agentinstallation/queries", Method.GET);
                if (IsValidResponse(response))
                {
                    Shared.Logger.Info($"Fetch Query request sent to server. Response Code '{response.StatusCode}'");
                    queries = JsonConvert.DeserializeObject<List<AgentInstallationData>>(response.Content);
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while getting AgentInstallation Data", ex);
            }
            return queries;
        }

        /// <summary>
        /// Fetches the expected checksums of agent builds. DownloadSetupFile looks up keys of the
        /// form platform_arch_agentType in this map and compares them case-insensitively with a
        /// local file's SHA checksum. An empty map is returned on failure, which makes
        /// DownloadSetupFile skip its cache check.
        /// </summary>
        internal Dictionary<string, string> GetAgentBuildHashCode()
        {
            Dictionary<string, string> agentHashCodes = new Dictionary<string, string>();
            Shared.Logger.Info("Making a GetHashCodes request.");
            try
            {
                IRestResponse response = ExecuteRequest(Shared.Configuration.ServerURL, "/agentbuild/gethashcodes", Method.GET);
                if (IsValidResponse(response))
                {
                    Shared.Logger.Info($"GetHashCodes request sent to server. Response Code '{response.StatusCode}'");
                    agentHashCodes = JsonConvert.DeserializeObject<Dictionary<string, string>>(response.Content);
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while getting HashCode Data", ex);
            }
            return agentHashCodes;
        }

        /// <summary>
        /// Folder where DownloadSetupFile keeps downloaded agent installers between calls; it is
        /// created on demand.
        /// </summary>
        internal readonly string DEFAULT_LOCATION = @"C:\temp";

        internal static void DownloadFile()
        {
            System.Net.WebClient webClient = new System.Net.WebClient();
            webClient.Headers.Add(System.Net.HttpRequestHeader.Authorization, "Bearer <ACCESS_TOKEN>");
            string fileLocation = @"C:\temp\setupFromServiceOps.msi";
            String URL = @"http://203.0.113.10/api/agentbuild/download/windows/bit_32/discovery";
            Console.WriteLine("Downloading File \"{0}\" \n", URL);
            webClient.DownloadFile(URL, fileLocation);
        }

        /// <summary>
        /// Returns through agentPath a local installer for the given platform, architecture and
        /// agent type. It reuses a cached file when its SHA checksum matches the server's hash and
        /// downloads the file otherwise. WebClient errors are not caught here, so they reach the
        /// caller.
        /// </summary>
        internal void DownloadSetupFile(string agentType, MachineDetail machine, Dictionary<string, string> agentHashCodes, out string agentPath)
        {
            agentPath = "";
            System.Net.WebClient webClient = new System.Net.WebClient();
            // The raw Shared.Token value becomes the Authorization header, so it must already hold
            // the prefixed bearer token; a 401 here triggers no token refresh.
            webClient.Headers.Add(System.Net.HttpRequestHeader.Authorization, Shared.Token);
            string fileType = ".msi";
            // Only a platform exactly equal to "windows" (case-sensitive) gets the .msi extension;
            // every other value, including "Windows", gets none.
            if (machine.Platform != "windows")
            {
                fileType = "";
            }
            string arch = machine.Architecture;
            // Any platform containing "mac" in any case uses arch "all". A null Platform also
            // lands here, because the null-conditional chain yields null and null != -1 is true.
            if (machine?.Platform?.IndexOf("mac", StringComparison.OrdinalIgnoreCase) != -1)
            {
                arch = "all";
            }

            #region Check if setup file already exists.
            // Creates the cache folder on first use; CreateDirectory also creates any missing
            // parent folders.
            if (!Directory.Exists(DEFAULT_LOCATION)) Directory.CreateDirectory(DEFAULT_LOCATION);

            // Example: platform "linux", agentType "discovery" and arch "x64" give
            // C:\temp\linux_discovery_x64, while platform "macos" gives
            // C:\temp\macos_discovery_all whatever the machine's architecture.
            string agentFile = $"{DEFAULT_LOCATION}\\{machine.Platform}_{agentType}_{arch}{fileType}";
            // The cached file is checked only when a hash map with entries was supplied; with a
            // null or empty map, an existing file is simply overwritten by the download below.
            if (File.Exists(agentFile) && agentHashCodes?.Count > 0)
            {
                String shaOfDownloadedFile = Utils.CryptoUtil.GetSHAChecksum(agentFile);
                // The hash key orders its parts differently from the file name, as platform, arch,
                // then agentType, e.g. "linux_x64_discovery" for the file above; a missing key
                // also falls through to a fresh download.
                string key = $"{machine.Platform}_{arch}_{agentType}";
                if (agentHashCodes.ContainsKey(key))
                {
                    if (string.Equals(agentHashCodes[key], shaOfDownloadedFile, StringComparison.OrdinalIgnoreCase) == true)
                    {
                        agentPath = agentFile;
                        return;
                    }
                    else
                    {
                        // A file whose checksum does not match is removed through
                        // IOUtil.DeleteFile before the new download.
                        IOUtil.DeleteFile(agentFile, 3);
                    }
                }
            }
            #endregion
            String URL = $"{Shared.Configuration.ServerURL}/agentbuild/download/{machine.Platform}/{arch}/{agentType}";
            Shared.Logger.Debug("Downloading File \"" + URL + "\"");
            // DownloadFile writes straight to the cache path, replacing any file left there.
            webClient.DownloadFile(URL, agentFile);
            agentPath = agentFile;
        }

        internal void DownloadSetupFileWorking(string agentType, MachineDetail machine)
        {
            System.Net.WebClient webClient = new System.Net.WebClient();
            webClient.Headers.Add(System.Net.HttpRequestHeader.Authorization, "Bearer <ACCESS_TOKEN>");
            string fileLocation = @"C:\temp\setupFromServiceOps.msi";
            String URL = @"http://203.0.113.10/api/agentbuild/download/windows/bit_32/discovery";

            Console.WriteLine("Downloading File \"{0}\" \n", URL);
            webClient.DownloadFile(URL, fileLocation);
        }

        /// <summary>
        /// Reports a WOL result for one history record with PATCH and returns the reply body.
        /// validResponse is only ever set to true and never reset, so the caller must initialize it
        /// to false. With an empty token, the method calls GetToken once and always waits 20 s
        /// before trying again; if the token is still empty, the second pass breaks with an empty
        /// result.
        /// </summary>
        public string UpdateWolStatus(Configuration config, int wolhistoryid, WOLStatus status, ref bool validResponse)

        {
            string responseString = "";
            int retryCount = 1;
            while (true)
            {
                if (Shared.Token.Trim() != "")
                {
                    Shared.Logger.Info($"Sending wol status to server.");
                    try
                    {
                        // The body always carries the numeric value of the status; a remark is
                        // added only for SUCCESS and FAILED, so any other status sends the number
                        // alone.
                        Dictionary<string, object> wolObject = new Dictionary<string, object>
                    {
                       {  "wolStatus",(int) status }
                    };
                        if (status == WOLStatus.SUCCESS) wolObject.Add("remark", "Asset Wake Up Successful.");
                        else if (status == WOLStatus.FAILED) wolObject.Add("remark", "Asset Failed to wake Up.");

                        IRestResponse response = ExecuteRequest(config.ServerURL, $"/asset/wolhistory/{wolhistoryid}", Method.PATCH, wolObject);
                        if (IsValidResponse(response))
                        {
                            validResponse = true;
                            responseString = response.Content;
                            Shared.Logger.Info($"Sending wol status to server data id: {wolhistoryid} data : {JsonConvert.SerializeObject(wolObject)}. Response '{responseString}'");
                        }
                    }
                    catch (Exception)
                    {
                        Shared.Logger.Error("Could not able to sent wol status to server.");
                    }
                    break;
                }
                else
                {
                    Shared.Logger.Error("Could not get headers from server, will not perform config request");
                    // Trace: retryCount starts at 1, so the first empty-token pass tests 1 == 0
                    // (false, count becomes 0) and fetches a token; a second empty-token pass
                    // tests 0 == 0 and breaks.
                    if (retryCount-- == 0) break;
                    GetToken(config.ServerURL);
                    Thread.Sleep(20000);
                }
            }

            return responseString;
        }


        /// <summary>
        /// Streams the patch archive for one OS platform to a .7z file under PATCH_REPO_PATH\temp
        /// and returns that path, or an empty string when the server rejects the request, sends an
        /// empty body or anything throws. The file is written as the bytes arrive instead of being
        /// held in memory.
        /// </summary>
        public string PatchSyncRequest(string ServerURL, string osplatform)
        {
            string filepath = string.Empty;
            Shared.Logger.Info("Sending patch sync request to server for " + osplatform);
            try
            {
                string patchLocation = "/poller/patchfile/" + osplatform;
                string filename = osplatform + ".7z";
                // Example: osplatform "windows" downloads to PATCH_REPO_PATH\temp\windows.7z,
                // overwriting an earlier archive at that path.
                string downloadPath = Path.Combine(global::DiscoveryService.Utils.Constants.PATCH_REPO_PATH, "temp", filename);
                Shared.Logger.Info("Filepath " + downloadPath + " from server for " + osplatform);

                if (!Directory.Exists(Path.GetDirectoryName(downloadPath)))
                    Directory.CreateDirectory(Path.GetDirectoryName(downloadPath));
                long bytesReceived = 0;
                // The writer opens the file with FileMode.Create, which truncates any old archive,
                // and copies the response stream through an 81,920-byte buffer; bytesReceived is
                // captured by the closure so the code after the request can see how much was
                // written.
                Action<Stream> writer = responseStream =>
                {
                    using (var fileStream = new FileStream(downloadPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920))
                    {
                        responseStream.CopyTo(fileStream);
                        bytesReceived = fileStream.Length;
                    }
                };
                // int.MaxValue milliseconds is roughly 24.9 days, so the three-minute default
                // never applies to this download; the body goes to the writer instead of RawBytes.
                IRestResponse response = ExecuteRequestWithTimeOut(ServerURL, patchLocation, Method.GET, int.MaxValue, null, writer);
                if (IsValidResponse(response))
                {
                    // An accepted status with zero bytes written still returns an empty path, and
                    // the empty file is left on disk in that case.
                    if (bytesReceived > 0)
                    {
                        Shared.Logger.Info($"Received {bytesReceived} from server for {osplatform}");
                        filepath = downloadPath;
                    }
                    else
                    {
                        Shared.Logger.Warn("Empty patch file received from server for " + osplatform + ".");
                    }
                    Shared.Logger.Info($"Patch sync request sent to server. Response '{filepath}'");
                }
                else
                {
                    try
                    {
                        // Removes any file at the download path so a rejected sync leaves no
                        // archive behind; delete errors are ignored so the status still gets
                        // logged.
                        if (File.Exists(downloadPath))
                            File.Delete(downloadPath);
                    }
                    catch { }
                    Shared.Logger.Info($"Patch sync request sent to server. Status code '{response.StatusCode}'");

                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error($"Error while sending patch sync request {ex.Message}.");
            }
            return filepath;
        }

        /// <summary>
        /// Posts service discovery data with the plain JSON sender, using the same dynamic-response
        /// pattern and bool result as DiscoverDataCMDB.
        /// </summary>
        internal bool ServiceDiscoverData(object data)
        {
            bool status = false;
            Shared.Logger.Info("Making a Service DiscoverData request to server for CMDB.");
            try
            {
                Shared.Logger.Debug($"Request URL : {Shared.Configuration.ServerURL}/poller/service-discovery/data : {JsonConvert.SerializeObject(data)}");
                dynamic response = ExecuteRequest(Shared.Configuration.ServerURL, "/poller/service-discovery/data", Method.POST, data);
                Shared.Logger.Debug($"response from Service DiscoveryData request : {response?.StatusCode}");
                if (IsValidResponse(response))
                {
                    status = true;
                    Shared.Logger.Info($"DiscoverData of Service request sent to server. Response '{response?.Content}'");
                }
                else
                {
                    Shared.Logger.Info($"DiscoverData Service request failed. response value: '{response?.Content}'");
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Could not get headers from server, will not perform DisoverData request", ex);
            }
            return status;
        }

        /// <summary>
        /// Asks for the current poller build version for Windows at this machine's architecture bit
        /// value. It returns an empty PollerBuildVersionDetail on a rejected status; with no try
        /// block here, a deserialization error reaches the caller.
        /// </summary>
        internal Services.PollerBuildVersionDetail GetPollerBuildVersion(Configuration config)
        {
            IRestResponse response = ExecuteRequest(config.ServerURL, "/pollerbuild/version/windows/" + Utils.SysUtility.GetArchitectureBitValue(), Method.GET);
            if (IsValidResponse(response))
            {
                Shared.Logger.Info($"Poller build version request sent to server. Response Code '{response.StatusCode}' status : {response.Content}");
                return JsonConvert.DeserializeObject<Services.PollerBuildVersionDetail>(response.Content);
            }
            return new Services.PollerBuildVersionDetail();
        }

        /// <summary>
        /// Downloads the Windows poller installer for this architecture into memory and writes it
        /// as Upgrade.msi in Shared.CurrentWorkingDirectory, replacing any earlier copy. It returns
        /// that path, or an empty string when the status is rejected or the body is empty.
        /// </summary>
        internal string GetPollerBuild(Configuration config)
        {
            string location = "";
            IRestResponse response = ExecuteRequest(config.ServerURL, "/pollerbuild/download/windows/" + Utils.SysUtility.GetArchitectureBitValue(), Method.GET);
            if (IsValidResponse(response) && response.RawBytes.Length > 0)
            {
                string upgradeMsiPath = Path.Combine(Shared.CurrentWorkingDirectory, "Upgrade.msi");
                using (BinaryWriter binWriter = new BinaryWriter(System.IO.File.Open(upgradeMsiPath, FileMode.Create)))
                {
                    binWriter.Write(response.RawBytes);
                    binWriter.Close();
                }
                location = upgradeMsiPath;
            }
            return location;
        }

        /// <summary>
        /// Fetches a socket handshake token through ExecuteRequest, so it uses the bearer token and
        /// that method's retries, and returns the token member of the JSON reply; an empty string
        /// on a rejected status.
        /// </summary>
        public string GetHandShakeToken(string serverurl)
        {
            var token = "";
            IRestResponse response = ExecuteRequest(serverurl, "/socket/handshake-token", Method.GET);

            if (IsValidResponse(response))
            {
                Shared.Logger.Info("Successfully got auth token from server");
                IDictionary<string, object> responseData = JsonConvert.DeserializeObject<IDictionary<string, object>>(response.Content);
                // A reply without a token member makes the indexer throw KeyNotFoundException,
                // which reaches the caller because this method has no try block.
                token = Convert.ToString(responseData["token"]);
            }

            return token;
        }
        /// <summary>
        /// Downloads from the go-runtime endpoint for this architecture and writes the bytes as
        /// runtime.7z in Shared.CurrentWorkingDirectory. A rejected or empty reply writes nothing,
        /// and the caller gets no signal either way.
        /// </summary>
        internal void DownloadGoRuntime()
        {
            IRestResponse response = ExecuteRequest(Shared.Configuration.ServerURL, "/discovery/download/go-runtime/windows/" + Utils.SysUtility.GetArchitectureBitValue(), Method.GET);
            if (IsValidResponse(response) && response.RawBytes.Length > 0)
            {
                using (BinaryWriter binWriter = new BinaryWriter(System.IO.File.Open(Path.Combine(Shared.CurrentWorkingDirectory, "runtime.7z"), FileMode.Create)))
                {
                    binWriter.Write(response.RawBytes);
                    binWriter.Close();
                }
            }
        }

        /// <summary>
        /// Same pattern for the pattern-executor endpoint: the bytes are saved as
        /// pattern-executor.exe in the working directory, overwriting any previous copy.
        /// </summary>
        internal void DownloadPatternExecutor()
        {
            IRestResponse response = ExecuteRequest(Shared.Configuration.ServerURL, "/discovery/download/pattern-executor/windows/" + Utils.SysUtility.GetArchitectureBitValue(), Method.GET);
            if (IsValidResponse(response) && response.RawBytes.Length > 0)
            {
                using (BinaryWriter binWriter = new BinaryWriter(System.IO.File.Open(Path.Combine(Shared.CurrentWorkingDirectory, "pattern-executor.exe"), FileMode.Create)))
                {
                    binWriter.Write(response.RawBytes);
                    binWriter.Close();
                }
            }
        }

        /// <summary>
        /// Returns the version map reported for the go-executor on Windows at this architecture, or
        /// an empty map on a rejected status; deserialization errors reach the caller.
        /// </summary>
        internal Dictionary<string, string> GetVersionDetails()
        {
            IRestResponse response = ExecuteRequest(Shared.Configuration.ServerURL, "/discovery/go-executor/version-details/windows/" + Utils.SysUtility.GetArchitectureBitValue(), Method.GET);
            if (IsValidResponse(response))
            {
                Shared.Logger.Info($"GetHashCodes request sent to server. Response Code '{response.StatusCode}'");
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(response.Content);
            }
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Downloads the nmap-executor binary into the working directory and returns its full path,
        /// or an empty string on a rejected or empty reply. The file name comes from the
        /// Content-Disposition header when that header parses, and nmap.exe otherwise.
        /// </summary>
        internal string DownloadNmap()
        {
            string filePath = string.Empty;
            IRestResponse response = ExecuteRequest(Shared.Configuration.ServerURL, "/poller/download/nmap-executor/windows/" + Utils.SysUtility.GetArchitectureBitValue(), Method.GET);
            if (IsValidResponse(response) && response.RawBytes.Length > 0)
            {
                string fileName = "nmap.exe";
                try
                {
                    // Header names are compared exactly. When no Content-Disposition header is
                    // present, FirstOrDefault yields null and reading .Value throws; the empty
                    // catch absorbs that and the default name is kept.
                    string contentDisposition = Convert.ToString(response.Headers.Where(header => header.Name == "Content-Disposition").FirstOrDefault().Value);
                    System.Net.Http.Headers.ContentDispositionHeaderValue contentDispositionObj = System.Net.Http.Headers.ContentDispositionHeaderValue.Parse(contentDisposition);
                    // Path.GetFileName keeps only the final segment of the header's file name, so
                    // any directory parts in it are dropped and the write goes into the working
                    // directory.
                    fileName = Path.GetFileName(contentDispositionObj.FileName);
                }
                catch (Exception) { }
                // GetFileName can still return an empty string, "." or "..", none of which names a
                // file, so these fall back to the default name.
                if (string.IsNullOrWhiteSpace(fileName) || fileName == "." || fileName == "..")
                {
                    fileName = "nmap.exe";
                }
                using (BinaryWriter binWriter = new BinaryWriter(System.IO.File.Open(Path.Combine(Shared.CurrentWorkingDirectory, fileName), FileMode.Create)))
                {
                    binWriter.Write(response.RawBytes);
                    binWriter.Close();
                    filePath = Path.Combine(Shared.CurrentWorkingDirectory, fileName);
                }
            }
            return filePath;
        }

        /// <summary>
        /// Returns the raw body of the nmap version-details reply as an unparsed string, or an
        /// empty string on a rejected status.
        /// </summary>
        internal string GetNmapVersionDetails()
        {
            IRestResponse response = ExecuteRequest(Shared.Configuration.ServerURL, "/poller/nmap/version-details//windows/" + Utils.SysUtility.GetArchitectureBitValue(), Method.GET);
            if (IsValidResponse(response))
            {
                Shared.Logger.Info($"Version details for nmap request sent to server. Response Code '{response.StatusCode}'");
                return response.Content;
            }
            return string.Empty;
        }

        /// <summary>
        /// Sends a GET that resets the version details for the given OS and architecture and
        /// returns the reply body, or an empty string on failure; both values go into the path as
        /// given.
        /// </summary>
        public string ResetVersionDetails(string ServerURL, string os, string arch)
        {
            string responseString = "";
            Shared.Logger.Info($"Making a reset version detial request to server for {os}-{arch}");
            try
            {
                string location = "/discovery/reset/version-details/" + os + "/" + arch;
                IRestResponse response = ExecuteRequest(ServerURL, location, Method.GET);
                if (IsValidResponse(response))
                {
                    responseString = response.Content;
                    Shared.Logger.Info($"Reset version detail request sent to server. Response '{responseString}'");
                }
            }
            catch (Exception exc)
            {
                Shared.Logger.Error($"Error while sending reset version details {exc.Message}");
            }
            return responseString;
        }
        /// <summary>
        /// Returns true for a 429 after blocking the thread for the wait the server asks for, so
        /// the caller can simply resend, and returns false at once for any other status. A null
        /// response throws on StatusCode, which the catch logs before sleeping 60 s and returning
        /// false.
        /// </summary>
        private bool CheckForStatus_429(IRestResponse response)
        {
            bool status = false;
            try
            {
                if (response.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    status = true;
                    Shared.Logger.Warn($"Status code : {response.StatusCode}.");
                    // The header name is matched exactly, only the first match is used, and its
                    // value is treated as milliseconds.
                    List<Parameter> rateLimit = response.Headers.Where(x => x.Name == "X-Rate-Limit-Reset").ToList();
                    if (rateLimit.Count > 0)
                    {
                        // Convert.ToInt32 throws for a non-numeric or out-of-range value; status
                        // is already true at that point, so the catch still returns true after its
                        // 60 s sleep.
                        int waitFor = Convert.ToInt32(rateLimit[0].Value);
                        Shared.Logger.Info($"Rate limit value: {waitFor} ms.");
                        // Wait rules: 0 means 60 s, a value above 5000 is used as is, and anything
                        // else, negatives included, means 5 s. For example, "12000" waits 12 s,
                        // "300" waits 5 s and "0" waits 60 s.
                        if (waitFor == 0) Thread.Sleep(60000);
                        else if (waitFor > 5000) Thread.Sleep(waitFor);
                        else Thread.Sleep(5000);
                    }
                    else
                    {
                        // Without the header, the wait defaults to 60 s.
                        Thread.Sleep(60000);
                    }
                }
            }
            catch (Exception exc)
            {
                Shared.Logger.Error($"Error : {exc.Message}.");
                // Any failure while reading the status or the header also costs a full 60 s before
                // returning, which the caller's loop does not see as an error.
                Thread.Sleep(60000);
            }
            return status;
        }
    }
}
