/*
 * Sends one JSON REST request to a server and returns its raw response, with fixed JSON,
 * authorization and no-cache headers.
 */
using Newtonsoft.Json;
using RestSharp;
using System;


namespace DiscoveryService
{
    class RestController
    {
        /// <summary>
        /// 180000 ms is three minutes per request.
        /// </summary>
        private static int REQUESTS_TIMEOUT_MILLISECONDS = 180000;
        /// <summary>
        /// Builds a new RestClient on every call. If building or sending the request throws, the
        /// exception is caught and null is returned, so callers must check for null.
        /// </summary>
        static IRestResponse ExecuteRequest(string serverurl, string location, Method method, string body, Object data = null)
        {
            IRestResponse response = null;
            try
            {
                var client = new RestClient(serverurl);
                var request = new RestRequest(location, method);
                request.RequestFormat = DataFormat.Json;
                request.Timeout = REQUESTS_TIMEOUT_MILLISECONDS;
                request.AddHeader("content-type", "application/json");
                var bearertoken = "Bearer <ACCESS_TOKEN>";
                request.AddHeader("authorization", bearertoken);
                request.AddHeader("cache-control", "no-cache");

                // The body is attached when data is null; otherwise data is sent as its JSON.
                if (data == null)
                {
                    // With ParameterType.RequestBody, RestSharp uses the parameter name as the
                    // content type of the body.
                    request.AddParameter("application/json", body, ParameterType.RequestBody);
                }
                else
                {
                    request.AddParameter("application/json", JsonConvert.SerializeObject(data), ParameterType.RequestBody);
                }

                response = client.Execute(request);
            }
            catch (Exception)
            {
            }
            return response;
        }
    }
}
