namespace sendActionablemessages.Model
{
    /// <summary>
    /// Holds the configuration sections for the mail connector, the token endpoint, default headers
    /// and additional options.
    /// </summary>
    public class ConfigurationModel
    {
        public OAMConnector OamConnector { get; set; }
        public RVW Rvw  { get; set; }
        public header Header { get; set; }
        public additionalInfo AdditionalInfo { get; set; }
    }
    public class OAMConnector
    {
        public string OriginatorId { get; set; }
        public string Grant_type { get; set; }
        public string clientId { get; set; }
        public string clientSecret { get; set; }
        public string tenant { get; set; }
        public string userName { get; set; }
        public string password { get; set; }

        /// <summary>
        /// The sign-in service that getmailToken asks for the Graph token.
        /// </summary>
        public string loginUrl { get; set; }

        /// <summary>
        /// Microsoft Graph's address with its version, to which the cards are mailed.
        /// </summary>
        public string graphUrl { get; set; }
    }
    public class RVW
    {
       
        /// <summary>
        /// Must parse as an absolute URI, because getToken passes it to new Uri.
        /// </summary>
        public string BaseAddress { get; set; }        
        
        /// <summary>
        /// When this is null or empty, getToken returns null without sending a request.
        /// </summary>
        public string TokenEndpoint { get; set; }
       
        /// <summary>
        /// Only client_credentials, in any letter case, produces a form body in getToken.
        /// </summary>
        public string Grant_type { get; set; }
       
        public string Client_id { get; set; }
        public string ClientSecret { get; set; }

        public string BearerTokenType { get; set; }

        public string Scope { get; set; }

        public string connectionString { get; set; }

        public string apiurl { get; set; }
    }
    public class header
    {
        public string ouid { get; set; }
        public string role { get; set; }
        public string langid { get;set; }
    }
    public class additionalInfo
    {
        public string upeEnabled { get; set; }
        public string apiEnabled { get; set; }
        public string filePath { get; set; }
        public string logfilePath { get; set; }
    }
}
