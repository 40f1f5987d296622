/*
 * Forwards a submitted action to a remote API. bindRvw turns the request object into JSON and
 * takes a token from ApiAuthenticationUtility. It then calls consumeEndpoint with the callback
 * path, the '~' parts of MessageId and the payload. consumeEndpoint sets headers on the instance's
 * HttpClient and chooses PUT for a fixed list of paths and POST for all others. It parses the body
 * and returns it only when it is a JSON object or array.
 */
using ActionableTest.Modals;
using ActionableTest.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Serilog;
using ILogger = Serilog.ILogger;

namespace ActionableTest.Services
{
    public class RvwBinderService
    {
        private readonly ILogger _logger;
        private readonly HttpClient _httpClient;
        private readonly RVW _rvwSettings;
        /// <summary>
        /// Each instance creates its own HttpClient; consumeEndpoint sets BaseAddress and adds
        /// headers on it, so it serves one call per instance.
        /// </summary>
        public RvwBinderService(RVW config)
        {
             HttpClientHandler clientHandler = new HttpClientHandler();
             _httpClient = new HttpClient(clientHandler);
            _rvwSettings = config;
            _logger = Log.ForContext(GetType());
        }

        /// <summary>
        /// Calling the consumer endpoint
        /// </summary>
        /// <param name="requestBody"></param>
        /// <returns></returns>
        protected internal async Task<object> bindRvw(object requestBody)
        {
            _logger.Information("Rvw Binder invoked");
            // Null members are dropped, so an unset payload is absent from the JObject and
            // request["payload"] yields null.
            JObject request = JObject.FromObject(requestBody,
                    new JsonSerializer() { NullValueHandling = NullValueHandling.Ignore });
            // For example "ou1~en~Manager" gives ["ou1","en","Manager"], which become the three
            // context headers; fewer than three parts throws IndexOutOfRangeException in
            // consumeEndpoint.
            string[] messageUniqueId = request["MessageId"].ToString().Split("~");
            JToken payload = request["payload"];
            JToken payloadobj = request["payloadobj"];
            // payload wins when present; otherwise payloadobj is sent, which may itself be null.
            if (payload == null)
            {
                payload = payloadobj;
            }
            ApiAuthenticationUtility auth = new ApiAuthenticationUtility(_rvwSettings);

            try
            {             
                // Null when no TokenEndpoint is configured, in which case no Authorization header
                // is added.
                TokenData authToken = await auth.getToken();      
                object rvwResponse = await consumeEndpoint<Object>(request["CallbackEndpoint"].ToString(), messageUniqueId, payload, authToken);
                // A JSON string or number response deserializes to a primitive value rather than
                // JObject or JArray and is reported as null.
                if (rvwResponse.GetType() == typeof(JObject) || rvwResponse.GetType() == typeof(JArray))
                {
                    return rvwResponse;
                }
                return null;
            }        
            catch (Exception ex)
            {
                _logger.Error("Error occured in processing RVW Binder " + ex.Message);
                // Rethrows with the original stack after logging, so SimpleHttpResponseException
                // reaches the caller unchanged.
                throw ;
            }
        }

        /// <summary>
        /// consune endpoint
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="endpoint"></param>
        /// <param name="messageUniqueId"></param>
        /// <param name="data"></param>
        /// <param name="token"></param>
        /// <returns></returns>

        private async Task<T> consumeEndpoint<T>(string endpoint, string[] messageUniqueId, object data, TokenData token = null)
        {
            // BaseAddress and Timeout can be set only before the client's first request, and the
            // headers below are added rather than replaced, so this method relies on a fresh
            // instance.
            _httpClient.BaseAddress = new Uri(_rvwSettings.BaseAddress);
            // Infinite means the call waits for the server with no client-side time limit.
            _httpClient.Timeout = TimeSpan.FromMilliseconds(System.Threading.Timeout.Infinite);
            _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (token != null)
            {             
                // For example token_type "Bearer" and access_token "abc" give "Bearer abc".
                _httpClient.DefaultRequestHeaders.Add("Authorization", token.token_type + " " + token.access_token);
            }
            _httpClient.DefaultRequestHeaders.Add("context-ou-id", messageUniqueId[0]);
            _httpClient.DefaultRequestHeaders.Add("context-lang-id", messageUniqueId[1]);
            _httpClient.DefaultRequestHeaders.Add("context-role-name", messageUniqueId[2]);

            // Matching is case-insensitive on the relative path; any endpoint not listed here
            // falls through to POST.
            if (endpoint.ToLower() == "coreapiops/v1/timesheetbooking/employees/approve" || endpoint.ToLower() == "coreapiops/v1/timesheetbooking/employees/approve/bulk" || endpoint.ToLower() == "coreapiops/v1/timesheetbooking/employees/reject" || endpoint.ToLower() == "coreapiops/v1/timesheetbooking/employees/reject/bulk"  || endpoint.ToLower() == "coreapiops/v1/expense_invoice/edit" || endpoint.ToLower() == "coreapiops/v1/expense_invoice/authorize" || endpoint.ToLower() == "coreapiops/v1/order_invoice/edit" || endpoint.ToLower() == "coreapiops/v1/invoice/return" || endpoint.ToLower() == "coreapiops/v1/adaptivecardtaskcompletion/employees/tskcomplete")
            {
                using (HttpResponseMessage response = await _httpClient.PutAsync(endpoint, data, new JsonMediaTypeFormatter()))
                {
                    // Calls the local extension explicitly, so a failure throws
                    // SimpleHttpResponseException with the response body as its message.
                    HttpResponseMessageExtensions.EnsureSuccessStatusCode(response);
                    string apiResponse = "";
                    // An empty body is replaced by a small JSON object, so bindRvw still receives
                    // a JObject.
                    if (response.Content.ReadAsStringAsync().Result != "")
                    {
                        apiResponse = response.Content.ReadAsStringAsync().Result;
                        if(endpoint.ToLower() == "coreapiops/v1/adaptivecardtaskcompletion/employees/tskcomplete")
                        {
                            // A one-element array is unwrapped by trimming its brackets, e.g.
                            // "[{\"id\":1}]" becomes "{\"id\":1}", so the result deserializes as a
                            // JObject.
                            if (apiResponse.StartsWith("[") && JArray.Parse(apiResponse).Count == 1)
                            {
                                apiResponse = apiResponse.Substring(1);
                                apiResponse = apiResponse.Substring(0, apiResponse.Length - 1);
                            }
                        }
                    }
                    else
                    {
                        apiResponse = "{\"response\":\"sucess\"}";
                    }
                    // With T as object, Json.NET yields JObject for objects and JArray for arrays.
                    return JsonConvert.DeserializeObject<T>(apiResponse);
                }
            }
            else
            {
                using (HttpResponseMessage response = await _httpClient.PostAsync(endpoint, data, new JsonMediaTypeFormatter()))
                {
                    HttpResponseMessageExtensions.EnsureSuccessStatusCode(response);
                    string apiResponse = "";
                    if (response.Content.ReadAsStringAsync().Result != "")
                    {
                        apiResponse = response.Content.ReadAsStringAsync().Result;
                        // Exact string comparison means "clockout/" matches only with the trailing
                        // slash.
                        if (endpoint.ToLower() == "coreapiops/v1/timesheetbooking/employees/clockin" || endpoint.ToLower() == "coreapiops/v1/timesheetbooking/employees/clockout/" || endpoint.ToLower() == "coreapiops/v1/timesheetbooking/employees/manual")
                        {
                            if (apiResponse.StartsWith("[") && JArray.Parse(apiResponse).Count == 1)
                            {
                                apiResponse = apiResponse.Substring(1);
                                apiResponse = apiResponse.Substring(0, apiResponse.Length - 1);
                            }
                        }
                    }
                    else
                    {
                        apiResponse = "{\"response\":\"sucess\"}";
                    }
                    return JsonConvert.DeserializeObject<T>(apiResponse);
                }
            }
        }
    }
}
