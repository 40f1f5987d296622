/*
 * Shapes an OAuth token response; the snake_case property names match that response's JSON field
 * names.
 */
namespace sendActionablemessages.Modals
{
    public class TokenData
    {
        public string access_token { get; set; }
        public string token_type { get; set; }
        public double expires_in { get; set; }
        public string refresh_token { get; set; }
    }
}
