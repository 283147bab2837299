/*
 * Holds the parsed name, value, session state and security flags of one cookie, which the cookie
 * rules read.
 */
namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.CookieRules
{
    public record ParsedCookie
    {
        public string Name;

        public string Value;

        public bool IsSession;

        public bool HasSecureFlag;

        public bool HasHttpOnlyFlag;
    }
}
