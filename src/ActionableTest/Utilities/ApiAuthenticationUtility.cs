/*
 * Fetches an OAuth token from the configured token endpoint with a form POST built from the RVW
 * settings and returns the parsed TokenData. When no token endpoint is set, it returns null and
 * sends nothing.
 */
using ActionableTest.Modals;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace ActionableTest.Utilities
{
    public class ApiAuthenticationUtility
    {
        private readonly ILogger _logger;
        private readonly HttpClient _httpClient;
        private readonly RVW _rvwSettings;
        public ApiAuthenticationUtility(RVW config)
        {
            // Each instance owns its client; getToken sets BaseAddress on it, so each instance
            // requests a token once.
            _httpClient = new HttpClient();
            _rvwSettings = config;
            _logger = Log.ForContext(GetType());

        }

        /// <summary>
        /// Toeken from consumer
        /// </summary>
        /// <returns></returns>
        protected internal async Task<TokenData> getToken()
        {
            // A null or empty TokenEndpoint disables authentication; the method then returns null.
            if (!string.IsNullOrEmpty(_rvwSettings.TokenEndpoint))
            {
                _logger.Information("Token Enabled trying to get...");
                
                _httpClient.BaseAddress = new Uri(_rvwSettings.BaseAddress);
                _httpClient.Timeout = TimeSpan.FromMilliseconds(System.Threading.Timeout.Infinite);
                // Adds the form media type to the Accept header; the form content sets its own
                // Content-Type.
                _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/x-www-form-urlencoded"));
                List<KeyValuePair<string, string>> nvc = new List<KeyValuePair<string, string>>();
                nvc.Add(new KeyValuePair<string, string>("grant_type", _rvwSettings.Grant_type));
                nvc.Add(new KeyValuePair<string, string>("client_id", _rvwSettings.Client_id));
                nvc.Add(new KeyValuePair<string, string>("client_secret", _rvwSettings.ClientSecret));
                nvc.Add(new KeyValuePair<string, string>("scope", _rvwSettings.Scope));
                FormUrlEncodedContent formContent = null;
                // For any other grant type formContent stays null, and the POST is sent with no
                // body.
                if (_rvwSettings.Grant_type.ToLower() == "client_credentials")
                {
                    formContent = new FormUrlEncodedContent(nvc);
                }
                using (HttpResponseMessage response = await _httpClient.PostAsync(_rvwSettings.TokenEndpoint, formContent))
                {
                    // The framework's method throws HttpRequestException on a non-success status
                    // without including the body.
                    response.EnsureSuccessStatusCode();

                    string apiResponse = await response.Content.ReadAsStringAsync();
                    _logger.Information("Successfully obtained token");
                    // Maps JSON properties such as access_token and expires_in onto TokenData by
                    // name.
                    return JsonConvert.DeserializeObject<TokenData>(apiResponse);
                }
            }
            return null;
        }

    }
}
