// Stand-in for Microsoft.O365.ActionableMessages.Utilities, which no registry here serves. It stands in
// for the Outlook action-token sign-in service: the token is read as a JWT and accepted when its audience
// is the target service and it has not expired. The signature is not checked: the signing keys belong to
// that service, which is not rebuilt here.
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.O365.ActionableMessages.Utilities
{
    public class ActionableMessageTokenValidationResult
    {
        public bool ValidationSucceeded { get; set; }
        public Exception Exception { get; set; }
    }

    public class ActionableMessageTokenValidator
    {
        public Task<ActionableMessageTokenValidationResult> ValidateTokenAsync(string token, string targetServiceBaseUrl)
        {
            var result = new ActionableMessageTokenValidationResult();
            try
            {
                var jwt = new JwtSecurityTokenHandler().ReadJwtToken(token);
                if (!jwt.Audiences.Contains(targetServiceBaseUrl, StringComparer.OrdinalIgnoreCase))
                    result.Exception = new UnauthorizedAccessException("The token's audience is not " + targetServiceBaseUrl);
                else if (jwt.ValidTo < DateTime.UtcNow)
                    result.Exception = new UnauthorizedAccessException("The token expired at " + jwt.ValidTo.ToString("o"));
                else
                    result.ValidationSucceeded = true;
            }
            catch (ArgumentException ex)
            {
                result.Exception = ex;
            }
            return Task.FromResult(result);
        }
    }
}
