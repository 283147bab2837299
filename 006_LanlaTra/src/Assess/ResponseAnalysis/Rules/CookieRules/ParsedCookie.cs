/*
 * One cookie taken from a Set-Cookie value; both flags stay false unless the parser found the
 * attribute.
 */
namespace LanlaTra.Assess.ResponseAnalysis.Rules.CookieRules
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
