/*
 * Holds one parsed cookie: its name, its value and the flags the cookie rules test.
 */
namespace LanlaTra.Assess.ResponseAnalysis.Rules.CookieRules;

public record ParsedCookie
{
    public string Name;
    public string Value;
    public bool IsSession;
    public bool HasSecureFlag;
    public bool HasHttpOnlyFlag;
}
