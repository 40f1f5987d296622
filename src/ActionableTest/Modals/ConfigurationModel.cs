/*
 * Configuration bound from settings; the Rvw section supplies the base address and OAuth form
 * fields shared by the binder and the token utility.
 */
namespace ActionableTest.Modals
{
    public class ConfigurationModel
    {
        public object Logging { get; set; }
        public string DomainName { get; set; }
        /// <summary>
        /// Defaults to true when the setting is absent.
        /// </summary>
        public bool DomainContainsPort { get; set; } = true;
        public string ReturnUrl { get; set; }
        public string MailSubject { get; set; }
        public string Secret { get; set; }
        public string Template { get; set; }
        public SMTP Smtp { get; set; }
        public OAMConnector OamConnector { get; set; }
        public RVW Rvw { get; set; }
    }
    public class SMTP
    {
        public string Host { get; set; }
        /// <summary>
        /// Defaults to 25 when no port is configured.
        /// </summary>
        public int Port { get; set; } = 25;
        public bool LoginRequired { get; set; } = true;
        public string Password { get; set; }
        public string Sender { get; set; }
    }

    public class OAMConnector
    {
        public string OriginatorId { get; set; }
        public string Sender { get; set; }
        /// <summary>
        /// RSA key material held as an XML string.
        /// </summary>
        public string RSAPrivateKeyXml { get; set; }
        public int DefaultKeySize { get; set; }
    }

    public class RVW
    {
        public string BaseAddress { get; set; }
        public string TokenEndpoint { get; set; }
        /// <summary>
        /// The token request form is attached only when this equals "client_credentials", compared
        /// case-insensitively; a null value throws before the request is sent.
        /// </summary>
        public string Grant_type { get; set; }
        public string Client_id { get; set; }
        public string ClientSecret { get; set; }
        /// <summary>
        /// The token's own token_type, not this value, prefixes the Authorization header in the
        /// binder.
        /// </summary>
        public string BearerTokenType { get; set; }
        public string Scope { get; set; }  

    }
}
