/*
 * Keeps a websocket channel to the server that carries STOMP frames, each wrapped as a one-string
 * JSON array. ConnectToServer fetches a handshake token, connects, and sends CONNECT and then
 * SUBSCRIBE for this poller. It then loops on received text until the socket leaves the Open
 * state. Single-letter frames are handled inline; other text is decoded by
 * MessageSerializer.DeserializeJson. MESSAGE bodies either set the static refresh flag or run a
 * credential test or an OS image check, and each of those answers through SendMessage. The
 * heartbeat stopwatch and the socket are shared with ReConnectRequired. Start swaps in a fresh
 * socket and launches the loop on a background task.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Net.Security; 
using System.Security.Cryptography.X509Certificates; 
using DiscoveryService.DTO;
using DiscoveryService.Operations;
using DiscoveryService.Extensions;
using DiscoveryService.Utils;
using DiscoveryService.Wim;
using Newtonsoft.Json;

namespace DiscoveryService.Services
{
    class TwoWayCommunication
    {
        /// <summary>
        /// Alphabet that RandomString draws from for the random path segment of the socket URL.
        /// </summary>
        private string chars = "abcdefghijklmnopqrstuvwxyz0123456789";
        /// <summary>
        /// One instance is kept so that successive RandomString picks come from a single sequence.
        /// </summary>
        private Random random = new Random();
        /// <summary>
        /// Started once the connection opens and restarted on each "h" frame, so Elapsed is the
        /// time since the last heartbeat or since the connection if none has arrived.
        /// ReConnectRequired reads it.
        /// </summary>
        Stopwatch heartbeatStopwatch = new Stopwatch();
        /// <summary>
        /// Replaced on every Start. ReConnectRequired and the receive loop therefore always work
        /// with the most recent socket.
        /// </summary>
        ClientWebSocket clientWebSocket = new ClientWebSocket();
        // The share password's value in a frame as received (its JSON body escaped once more),
        // which is logged masked.
        private static readonly Regex SharedDrivePassword = new Regex(@"(sharedDrivePassword\\""\s*:\s*\\"")(?:\\\\(?:\\\\|\\""|\\?[^\\""])|\\?[^\\""])*");
        /// <summary>
        /// True once three minutes pass without a heartbeat, or when the socket is Closed or has
        /// received a close. For example, 180.0 s elapsed returns true and 179.9 s on an open
        /// socket returns false. Before any connection the stopwatch reads zero and a new socket is
        /// in state None, so the result is false.
        /// </summary>
        public bool ReConnectRequired()
        {
            Console.WriteLine($"Time elapsed : {heartbeatStopwatch.Elapsed.TotalSeconds} s.");
            return heartbeatStopwatch.Elapsed >= new TimeSpan(0,3,0) ||
                clientWebSocket.State
                    == WebSocketState.Closed || clientWebSocket.State == WebSocketState.CloseReceived;
        }

     /// <summary>
     /// Runs until the socket stops being Open. It returns only after the connection ends or a call
     /// throws, and exceptions from the token fetch, ConnectAsync or SendConnect leave this method
     /// uncaught.
     /// </summary>
     private async Task ConnectToServer(string serverUri, int allowInsecure)
        {
            Shared.Logger.Info("Connecting to server.");

            RestService restService = new RestService();
            string token = restService.GetHandShakeToken(serverUri).Trim();
            var url = $"{serverUri.Replace("http://", "ws://").Replace("https://", "wss://")}/public/mtdtsocket/{GetRandomNumber(100,999)}/{RandomString(8)}/websocket";
            if (!string.IsNullOrEmpty(token))
            {
                // Only a non-empty token is added, as a query parameter under the name shown.
                url = url + "?mellanor=" + token;
            }
            // Request headers must be set before ConnectAsync, because the socket's options cannot
            // be changed once it has connected.
            clientWebSocket.Options.SetRequestHeader("Authorization", Shared.Token);

            // For any value above zero, the callback returns true for every certificate whatever
            // the policy errors, so the TLS handshake accepts it.
            if(allowInsecure>0){
            // Allow Self Signed Certificates for Discovery over Proxy/ IAP for on-prem server via websocket.
            clientWebSocket.Options.RemoteCertificateValidationCallback += (sender, cert, chain, sslPolicyErrors) =>
            {
                // Allow connections with self-signed certificates (skip validation) only if explicitly allowed
                return true;
            };
            }

            await clientWebSocket.ConnectAsync(new Uri(url), CancellationToken.None);
            // The three-minute window that ReConnectRequired checks is counted from here until the
            // first heartbeat arrives.
            heartbeatStopwatch.Start();
            Shared.Logger.Info("Connected to server.");
            // CONNECT goes before SUBSCRIBE because a STOMP server takes subscriptions only on a
            // connected session.
            await SendConnect(clientWebSocket);
            await SendSubscribe(clientWebSocket,"/users/execute-task/poller",Shared.PollerId);

            var receiveBuffer = new byte[8192];
            // A message larger than the buffer arrives in parts; they are joined here.
            var receivedMessage = new MemoryStream();
            while (clientWebSocket.State == WebSocketState.Open)
            {
                // wait for messages
                var receiveResult = await clientWebSocket.ReceiveAsync(new ArraySegment<byte>(receiveBuffer), CancellationToken.None);
                // Binary and close messages are skipped, and the loop keeps reading while the
                // state stays Open.
                if (receiveResult.MessageType == WebSocketMessageType.Text)
                {
                    // Parts are appended until EndOfMessage. For example, a 20000-byte message
                    // arrives as 8192 + 8192 + 3616 bytes. Decoding only the joined bytes also
                    // keeps a multi-byte UTF-8 character that straddles two parts from being
                    // split.
                    receivedMessage.Write(receiveBuffer, 0, receiveResult.Count);
                    if (!receiveResult.EndOfMessage)
                    {
                        continue;
                    }
                    var stringResult = Encoding.UTF8.GetString(receivedMessage.ToArray());
                    // Resets the stream so the next message starts empty.
                    receivedMessage.SetLength(0);
                    // "h" is a heartbeat, "o" marks the channel opening and "c" its close. Any
                    // other text is taken to be a frame array.
                    switch (stringResult)
                    {
                        case "h":
                            Console.WriteLine($"{DateTime.Now.ToString("HH:mm:ss.fff")} Received heart bit, elapsed : {heartbeatStopwatch.Elapsed.TotalSeconds}");
                            heartbeatStopwatch.Restart();
                            break;
                        case "o":
                            Shared.Logger.Info("Received message " + stringResult + " from server.");
                            break;
                        case "c":
                            Shared.Logger.Info("Closing message " + stringResult + " from server.");
                            break;
                        default:
                            // $1 keeps the matched key and its opening quote, so only the password
                            // value is replaced by ****.
                            Shared.Logger.Info("Received message from server: " + SharedDrivePassword.Replace(stringResult, "$1****"));
                            MessageSerializer messageSerializer = new MessageSerializer();
                            // DeserializeJson leaves the escaped quotes inside the body, so a JSON
                            // payload still reads as {\"workType\":...} at this point.
                            Message message = messageSerializer.DeserializeJson(stringResult);
                            Shared.Logger.Info("Received command from server: " + message.Command);
                            // Only MESSAGE is acted on. CONNECTED and any other command fall
                            // through with nothing done.
                            switch (message.Command.ToUpper())
                            {
                                case "CONNECTED":
                                    break;
                                case "MESSAGE":
                                    Shared.Logger.Info("Received command " + message.Command + " with body " + SharedDrivePassword.Replace(message.Body, "$1****") + " from server.");
                                    // A body that is exactly EXECUTE_POLLER_TASK only raises the
                                    // refresh flag. Longer bodies that contain it carry a JSON
                                    // request and are parsed below.
                                    switch (message.Body)
                                    {
                                        case "EXECUTE_POLLER_TASK":
                                            Shared.Logger.Info("Poller refresh call required.");
                                            DiscoveryService.refreshCallRequired = true;
                                            break;
                                        default:
                                            // Parse message body for different requests.
                                            string workType = string.Empty;
                                            Dictionary<string, object> workTypeDictionary = null;

                                            // If the body has the marker but no "workType" text,
                                            // workType stays empty and the default case below
                                            // raises the refresh flag.
                                            if (message.Body.Contains("EXECUTE_POLLER_TASK"))
                                            {

                                                if (message.Body.Contains(@"workType")){
                                                // Fix escaped JSON issue
                                                workTypeDictionary =
                                                    JsonConvert.DeserializeObject<Dictionary<string, object>>(message.Body.Replace(@"\""","\"").Replace(@"\\","\\"));
                                                workType = workTypeDictionary["workType"].ToString();
                                                Shared.Logger.Info("WorkType " + workType + ".");
                                                }

                                                switch (workType)
                                                {
                                                    // Runs a credential test through the Go process and
                                                    // reports whether the target was reached. A missing
                                                    // requestUuid throws into the outer catch, which
                                                    // logs the error and sends no reply.
                                                    case "test_credential_connection":
                                                        try
                                                        {
                                                            var requestUuid = workTypeDictionary["requestUuid"].ToString();
                                                            Shared.Logger.Info($"Credential test request received for {requestUuid}");

                                                            bool discovered = false;
                                                            try
                                                            {
                                                                // The encoded discovery context is turned into the
                                                                // Go process's arguments, and the call blocks this
                                                                // receive loop until the process returns its output
                                                                // lines.
                                                                var arguments = Common.CreateConfigFileForGoAsItIs(Convert.ToString(workTypeDictionary["encodedDiscoveryContext"]));
                                                                Shared.Logger.Info("Calling Go Console with argument : " + arguments + " to perform Discovery.");
                                                                var results = Common.InvokeGoProcessAndWaitForOutput(arguments, false);
                                                                Shared.Logger.Info($"Go Application Completed task. result count : {results.Count}");
                                                                string failureMessage;
                                                                (discovered, failureMessage) = ParseResult(results);

                                                                // Reports the credential test outcome back to the server channel.
                                                                var testResult = new Dictionary<string, object>();
                                                                testResult.Add("requestUuid", requestUuid);
                                                                testResult.Add("ping", discovered);
                                                                testResult.Add("msg", discovered ? string.Empty : failureMessage);
                                                                // The reply goes out only when the Go call and
                                                                // parsing succeed. If any step throws, the inner
                                                                // catch logs it, discovered stays false and nothing
                                                                // is sent.
                                                                SendMessage(clientWebSocket, "/app/execute-task/poller/event",
                                                                    new Message("SEND", JsonConvert.SerializeObject(testResult)));
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                Shared.Logger.Error($"Credential test failed for {requestUuid} error : " + ex.Message);
                                                            }
                                                            // Logged in both outcomes, after success or after
                                                            // the inner catch.
                                                            Shared.Logger.Info($"Credential test result for {requestUuid}: discovered={discovered}");
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            Shared.Logger.Error("Failed to parse JSON WebSocket message body " + ex.Message);
                                                            // Keep listening: a credential test failure must never propagate out of the
                                                            // websocket setup path and stop the poller from receiving further messages.
                                                        }
                                                        break;
                                                    // Checks that an image path exists, gathers its
                                                    // size, a download URL and WIM metadata, and always
                                                    // replies with either status/metadata or
                                                    // errorType/errorMessage.
                                                    case "validate_os_image":
                                                        // Validates an OS image path on request and reports the result;
                                                        // runs on the receive loop.
                                                        if (workTypeDictionary == null)
                                                        {
                                                            break;
                                                        }
                                                        {
                                                            // pollerId, imagePath and requestUuid are required
                                                            // and throw when absent. A missing or null
                                                            // sharedDriveUsername or sharedDrivePassword becomes
                                                            // an empty string.
                                                            var validatePollerId = Convert.ToInt32(workTypeDictionary["pollerId"]);
                                                            var imagepath = workTypeDictionary["imagePath"].ToString();
                                                            var sharedDriveUsername = (workTypeDictionary.TryGetValue("sharedDriveUsername", out var sdu) ? sdu?.ToString() : null) ?? "";
                                                            var sharedDrivePassword = (workTypeDictionary.TryGetValue("sharedDrivePassword", out var sdp) ? sdp?.ToString() : null) ?? "";
                                                            // The image counts as private only when a username
                                                            // is given. A password alone still takes the public
                                                            // path.
                                                            var isPrivate = !string.IsNullOrWhiteSpace(sharedDriveUsername);

                                                            Shared.Logger.Info($"Validate OS image for pollerid {validatePollerId}, image path {imagepath}, access {(isPrivate ? "PRIVATE" : "PUBLIC")}.");

                                                            var result_message = new Dictionary<string, object>();
                                                            result_message.Add("pollerId", validatePollerId);
                                                            result_message.Add("requestUuid", workTypeDictionary["requestUuid"].ToString());

                                                            // Inspects the image (file existence + WIM metadata) -- shared by
                                                            // the public and private paths.
                                                            Func<bool> inspect = () =>
                                                            {
                                                                if (!File.Exists(imagepath))
                                                                {
                                                                    Shared.Logger.Error($"Validate OS image: {imagepath} not found or not accessible.");
                                                                    result_message["errorType"] = "PATH_NOT_FOUND";
                                                                    result_message["errorMessage"] = $"Image file {imagepath} does not exist.";
                                                                    return false;
                                                                }
                                                                var fileInfo = new FileInfo(imagepath);

                                                                var metadata = new Dictionary<string, object>();
                                                                var imageFile = Path.GetFileName(imagepath);
                                                                // Looks under Shared.OSIMAGEPATH for a file with the
                                                                // same name. The first match becomes ImageURL: with
                                                                // OSIMAGEPATH C:\img\ and match C:\img\win\x.wim,
                                                                // the URL is PollerURL + /osimages/win/x.wim.
                                                                var matches = Directory.GetFiles(Shared.OSIMAGEPATH, imageFile, SearchOption.AllDirectories);
                                                                if (matches.Length > 0)
                                                                {
                                                                    metadata.Add("ImageURL", matches[0].Replace(Shared.OSIMAGEPATH, GlobalSet.PollerURL + "/osimages/").Replace("\\", "/"));
                                                                }
                                                                // Size of the image in bytes.
                                                                metadata.Add("totalSize", fileInfo.Length);

                                                                // A failed WIM read must not fail the inspection itself.
                                                                string osVersion = "", osArchitecture = "";
                                                                try
                                                                {
                                                                    // The first read runs under the service's own
                                                                    // identity. Both values are passed by ref and stay
                                                                    // empty if nothing is read.
                                                                    new WimManager().GetImages(imagepath, ref osVersion, ref osArchitecture);
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    Shared.Logger.Error($"Validate OS image: WIM read (auth method) failed for {imagepath}: {ex.Message}");
                                                                }

                                                                // No metadata from the first read: read again, impersonated
                                                                // for a private image and directly for a public one.
                                                                if (string.IsNullOrEmpty(osVersion) && string.IsNullOrEmpty(osArchitecture))
                                                                {
                                                                    Shared.Logger.Info($"Validate OS image: no WIM metadata from the {(isPrivate ? "private" : "public")} auth read for {imagepath}; retrying with the earlier method.");
                                                                    try
                                                                    {
                                                                        string fbOsVersion = "", fbOsArchitecture = "";
                                                                        if (isPrivate)
                                                                        {
                                                                            Impersonator.RunAsNetworkUser(sharedDriveUsername, sharedDrivePassword, () =>
                                                                            {
                                                                                string v = "", a = ""; // refs can't be captured by a lambda; copy out below
                                                                                new WimManager().GetImages(imagepath, ref v, ref a);
                                                                                fbOsVersion = v; fbOsArchitecture = a;
                                                                                return true;
                                                                            });
                                                                        }
                                                                        else
                                                                        {
                                                                            new WimManager().GetImages(imagepath, ref fbOsVersion, ref fbOsArchitecture);
                                                                        }
                                                                        osVersion = fbOsVersion;
                                                                        osArchitecture = fbOsArchitecture;
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                        Shared.Logger.Error($"Validate OS image: WIM read (earlier method) failed for {imagepath}: {ex.Message}");
                                                                    }
                                                                }

                                                                // Empty values are left out of the metadata, and
                                                                // status is still set to true without them.
                                                                if (!string.IsNullOrEmpty(osVersion))
                                                                    metadata.Add("osVersion", osVersion);
                                                                if (!string.IsNullOrEmpty(osArchitecture))
                                                                    metadata.Add("architecture", osArchitecture);

                                                                result_message["status"] = true;
                                                                result_message["imagePath"] = imagepath;
                                                                result_message["metadata"] = metadata;
                                                                return true;
                                                            };

                                                            // The share root is used to connect and disconnect
                                                            // on the private path and appears in the public
                                                            // error message.
                                                            string shareRoot = NetworkShare.GetShareRoot(imagepath);
                                                            if (!isPrivate)
                                                            {
                                                                // Public: reachability, stale mappings or permissions may surface
                                                                // as IO exceptions here.
                                                                try
                                                                {
                                                                    inspect();
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    Shared.Logger.Error($"Validate OS image (public) failed for {imagepath}: {ex.Message}");
                                                                    // The success keys are dropped so that the reply
                                                                    // carries only the error fields.
                                                                    result_message.Remove("status");
                                                                    result_message.Remove("metadata");
                                                                    result_message.Remove("imagePath");
                                                                    result_message["errorType"] = "PATH_NOT_FOUND";
                                                                    result_message["errorMessage"] = $"Image file share {shareRoot} is not accessible.";
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // Private: establish the share connection with the supplied
                                                                // credentials, then inspect — same inspect call as the public path.
                                                                var conn = NetworkShare.Connect(shareRoot, sharedDriveUsername, sharedDrivePassword, TimeSpan.FromSeconds(60));
                                                                if (!conn.Success)
                                                                {
                                                                    Shared.Logger.Error($"Validate OS image: cannot access {imagepath} ({conn.ErrorType}). {conn.ErrorMessage}");
                                                                    result_message["errorType"] = conn.ErrorType;
                                                                    result_message["errorMessage"] = conn.ErrorMessage;
                                                                }
                                                                else
                                                                {
                                                                    try
                                                                    {
                                                                        inspect();
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                        Shared.Logger.Error($"Validate OS image failed for {imagepath}: {ex.Message}");
                                                                        result_message.Remove("status");
                                                                        result_message.Remove("metadata");
                                                                        result_message.Remove("imagePath");
                                                                        // On this path, a missing file still reports
                                                                        // PATH_NOT_FOUND from inspect. Only an exception is
                                                                        // reported as AUTH_FAILED.
                                                                        result_message["errorType"] = "AUTH_FAILED";
                                                                        result_message["errorMessage"] = $"Failed to access image {imagepath} with the supplied credentials.";
                                                                    }
                                                                    finally
                                                                    {
                                                                        // Runs only after a successful Connect, whether or
                                                                        // not inspect threw.
                                                                        NetworkShare.Disconnect(shareRoot);
                                                                    }
                                                                }
                                                            }

                                                            // Reached in every outcome, success, connection
                                                            // failure or inspection failure, so each request
                                                            // gets exactly one reply.
                                                            SendMessage(clientWebSocket, "/app/execute-task/poller/event",
                                                                new Message("SEND", JsonConvert.SerializeObject(result_message)));
                                                        }
                                                        break;
                                                    // Any other workType, including the empty one, is
                                                    // treated as a request to refresh the poller.
                                                    default:
                                                        Shared.Logger.Info("Poller refresh call required.");
                                                        DiscoveryService.refreshCallRequired = true;
                                                        break;
                                                }
                                                
                                            }
                                            else
                                            {
                                                // The body lacks the marker, so it is only logged.
                                                Shared.Logger.Info("Poller command event map call required.");
                                            }
                                          break;
                                    }
                                    break;
                            }
                            break;
                    }
                }
                // Yields briefly between receives.
                Thread.Sleep(1);
            }
            // Once the loop ends, the socket's final state is what ReConnectRequired examines.
            Shared.Logger.Info("Websocket state change to " + clientWebSocket.State + ".");
            Console.WriteLine("Websocket state change to " + clientWebSocket.State + ".");
        }

        // Reads the ping flag and message from the first line of the Go process output.
        private (bool Pinged, string Message) ParseResult(List<string> results)
        {
            bool pinged = false;
            string msg = string.Empty;

            // No output lines at all count as a failed ping with a fixed message.
            if (results == null || results.Count == 0)
            {
                return (false, "No response from target");
            }

            try
            {
                // Only the first output line is read, and it is decoded to JSON before parsing.
                var json = StringExtension.GetJsonFromEncodedString(results[0]);
                using (JsonDocument document = JsonDocument.Parse(json))
                {
                    JsonElement root = document.RootElement;
                    if (root.TryGetProperty("ping", out JsonElement ping))
                    {
                        // ping must be a JSON string such as "true" or "True". A JSON boolean
                        // makes GetString throw, and text such as "yes" makes Convert.ToBoolean
                        // throw.
                        string value = ping.GetString() ?? string.Empty;
                        pinged = Convert.ToBoolean(value);
                    }
                    if (root.TryGetProperty("msg", out JsonElement message))
                    {
                        msg = message.GetString() ?? string.Empty;
                    }
                }
            }
            catch (Exception ex)
            {
                // The method then returns whatever was read before the failure, so pinged stays
                // false unless ping was already parsed.
                Shared.Logger.Error("Could not parse result JSON for credential test; treating as discovered Error : " + ex.Message);
            }

            return (pinged, msg);
        }


        /// <summary>
        /// Sends one SUBSCRIBE frame for this poller on the given channel. Returns 1 when sent and
        /// -1 when any step throws; the error is written only to the console.
        /// </summary>
        private async Task<int> SendSubscribe(ClientWebSocket clientWebSocket, string channel, int pollerid)
        {
            int result = 0;
            try
            {
                MessageSerializer messageSerializer = new MessageSerializer();
                List<object> frame = new List<object>();
                Message message = new Message("SUBSCRIBE");
                message["id"] = $"Poller-{pollerid}";
                message["refid"] = Convert.ToString(pollerid);
                message["model"] = "poller";
                message["destination"] = channel;
                frame.Add(messageSerializer.Serialize(message));
                string frameString = JsonConvert.SerializeObject(frame);
                byte[] frameBytes = Encoding.UTF8.GetBytes(frameString);
                Shared.Logger.Info($"Sending subscribe {frameString}.");
                await clientWebSocket.SendAsync(new ArraySegment<byte>(frameBytes), WebSocketMessageType.Text, true,
                    CancellationToken.None);
                result = 1;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error while subscribe : " + ex.Message + ".");
                result = -1;
            }

            return result;
        }

        /// <summary>
        /// Unlike SendSubscribe, any send failure propagates to ConnectToServer. The result is
        /// always 0.
        /// </summary>
        private async Task<int> SendConnect(ClientWebSocket clientWebSocket)
        {
            // Send message punctuated with null character to indicate end of message
            MessageSerializer messageSerializer = new MessageSerializer();
             List <object> frames=new List<object>();
            Message message = new Message("CONNECT");
            message["accept-version"] = "1.2";
            // In STOMP terms, the client offers to send a heartbeat every 10000 ms and asks the
            // server to do the same.
            message["heart-beat"] = "10000,10000";
            message["model"] = "poller";

            frames.Add(messageSerializer.Serialize(message));
            string frameString=JsonConvert.SerializeObject(frames);
            byte[] frameBytes =Encoding.UTF8.GetBytes(frameString);
            Shared.Logger.Info($"Sending connect {frameString}.");
            await clientWebSocket.SendAsync(new ArraySegment<byte>(frameBytes), WebSocketMessageType.Text, true,
                CancellationToken.None);
            return 0;
        }

        /// <summary>
        /// Adds the routing headers to the caller's Message object itself, then sends the frame
        /// built by SerializeWithBody rather than JsonConvert. The result is always 0.
        /// </summary>
        private async Task<int> SendMessage(ClientWebSocket clientWebSocket, string path, Message message)
        {
            // Send message punctuated with null character to indicate end of message
            MessageSerializer messageSerializer = new MessageSerializer();
            message["destination"] = path;
            message["content-type"] = "application/json";
            message["model"] = "poller";
            message["refid"] = Convert.ToString(Shared.PollerId);
            string frameString=SerializeWithBody(message);
            Shared.Logger.Info($"Sending message {frameString}.");
            byte[] frameBytes = Encoding.UTF8.GetBytes(frameString);
            await clientWebSocket.SendAsync(new ArraySegment<byte>(frameBytes), WebSocketMessageType.Text, true,
                CancellationToken.None);
            return 0;
        }

        public string SerializeWithBody( Message message)
        {
            StringBuilder sb = new StringBuilder();

            // Start frame with command
            sb.Append('"');
            sb.Append(message.Command);
            // Writes a backslash and n as two characters, a JSON escape that the reader turns into
            // a newline, not a real newline.
            sb.Append("\\n");

            // Add headers (excluding content-length)
            if (message.Headers != null)
            {
                foreach (var header in message.Headers)
                {
                    if (header.Key != "content-length")
                    {
                        sb.Append(header.Key)
                            .Append(":")
                            .Append(header.Value)
                            .Append("\\n");
                    }
                }
            }

            // Escape the body for the JSON string frame

            string cleanedBody = message.Body
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\n", "\\n")
                .Replace("\r", "\\r")
                .Replace("\t", "\\t");

            // Empty line that signals body start
            sb.Append("\\n");

            // Body
            sb.Append(cleanedBody);

            // Frame terminator (no content-length!)
            sb.Append("\\u0000\"");

            return "[" + sb.ToString() + "]";
        }

        /// <summary>
        /// A used ClientWebSocket cannot connect again, so each call first creates a new one. The
        /// connect loop runs on a background task that is not awaited, so Start returns as soon as
        /// that task is launched.
        /// </summary>
        public async Task Start(DTO.Configuration config)
        {
            var cancellationTokenSource = new CancellationTokenSource();
            var token = cancellationTokenSource.Token;

            token.ThrowIfCancellationRequested();
            clientWebSocket = new ClientWebSocket();
            var task = Task.Run(async () =>
            {
                await ConnectToServer(config.ServerURL,config.AllowInsecure);
                Thread.Sleep(10);
                if (token.IsCancellationRequested)
                {
                    throw new TaskCanceledException();
                }
            }, token);
        }
        private string GetRandomNumber(int min=100, int max=999)
        {
            // Next's upper bound is exclusive, so the defaults give a value from 100 to 998.
            return new Random().Next(min, max).ToString();
        }
        private string RandomString(int length)
        {
            // Each of the length characters is picked on its own from the alphabet, so repeats are
            // possible.
            return new string(Enumerable.Repeat(chars, length)
                .Select(s => s[random.Next(s.Length)]).ToArray());
        }
    }
}
