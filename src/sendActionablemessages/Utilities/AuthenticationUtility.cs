using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using message = Microsoft.Graph.Message;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System.Net.Http;
using System.Dynamic;
using Microsoft.Graph;
using System.Data.SqlClient;
using sendActionablemessages.Modals;
using System.Net.Http.Headers;
using sendActionablemessages.Model;
using Microsoft.AspNetCore.Http;

namespace sendActionablemessages.Utilities
{
    /// <summary>
    /// Fetches a token from the configured token endpoint using the RVW settings.
    /// </summary>
    public class ApiAuthenticationUtility
    {
        private readonly HttpClient _httpClient;
        private readonly RVW _rvwSettings;
       
        public ApiAuthenticationUtility(RVW config)
        {
            // One client per instance. BaseAddress and Timeout can only be set before its first
            // request, so getToken should run only once per instance.
            _httpClient = new HttpClient();            
            _rvwSettings = config;
        }

        /// <summary>
        /// Returns null when TokenEndpoint is null or empty. Throws HttpRequestException when the
        /// endpoint answers with a non-success status.
        /// </summary>
        protected internal async Task<TokenData> getToken()
        {
            if (!string.IsNullOrEmpty(_rvwSettings.TokenEndpoint))
            {
                _httpClient.BaseAddress = new Uri(_rvwSettings.BaseAddress);
                _httpClient.Timeout = TimeSpan.FromMilliseconds(System.Threading.Timeout.Infinite);
                // defining header for http client to contain required media accepct header item
                _httpClient.DefaultRequestHeaders
                    .Accept.Add(new MediaTypeWithQualityHeaderValue("application/x-www-form-urlencoded"));

                var nvc = new List<KeyValuePair<string, string>>();
                nvc.Add(new KeyValuePair<string, string>("grant_type", _rvwSettings.Grant_type));
                nvc.Add(new KeyValuePair<string, string>("client_id", _rvwSettings.Client_id));
                nvc.Add(new KeyValuePair<string, string>("client_secret", _rvwSettings.ClientSecret));
                nvc.Add(new KeyValuePair<string, string>("scope", _rvwSettings.Scope));
                FormUrlEncodedContent formContent = null;
                // The form body is built only when the grant type is client_credentials, compared
                // case-insensitively. For any other grant type the post is sent with no content.
                if (_rvwSettings.Grant_type.ToLower() == "client_credentials")
                {
                    formContent = new FormUrlEncodedContent(nvc);
                }

                // A relative TokenEndpoint is resolved against BaseAddress.
                using (HttpResponseMessage response = await _httpClient.PostAsync(_rvwSettings.TokenEndpoint, formContent))
                {
                    
                    response.EnsureSuccessStatusCode();
                    
                    string apiResponse = await response.Content.ReadAsStringAsync();

                    return JsonConvert.DeserializeObject<TokenData>(apiResponse);
                }                
            }

            return null;
        }

    }

    public static class HttpRequestMessageExtensions
    {
        /// <summary>
        /// Returns default(T) when the header is absent or its first value is null. Otherwise the
        /// first value is converted with Convert.ChangeType, which throws if the text does not
        /// parse as T, for example "abc" as int.
        /// </summary>
        public static T GetFirstHeaderValueOrDefault<T>(this HttpRequest request, string headerKey)
        {
            T result = default(T);
            if (request.Headers.TryGetValue(headerKey, out var values))
            {
                string value = values.FirstOrDefault();

                if (value != null)
                {
                    return (T)Convert.ChangeType(value, typeof(T));
                }
            }

            return result;
        }
    }
}
