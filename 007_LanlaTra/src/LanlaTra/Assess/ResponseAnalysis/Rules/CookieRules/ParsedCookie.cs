namespace LanlaTra.Assess.ResponseAnalysis.Rules.CookieRules;

/// <summary>
/// A formatted model representing a cookie parsed from an http header.
/// Used by rules which need to evaluate cookie attributes independent from string.
/// Converting to this will be easier to mutate.
/// </summary>
public record ParsedCookie()
{
    /// <summary>
    /// Name of the cookie.
    /// </summary>
    public string Name;
    /// <summary>
    /// Value of the cookie.
    /// </summary>
    public string Value;
    /// <summary>
    /// Check for if this cookie is a session cookie.
    /// </summary>
    public bool IsSession;
    /// <summary>
    /// Check for if this cookie is set with the secure flag
    /// </summary>
    public bool HasSecureFlag;
    /// <summary>
    /// Check for if this cookie is set with the http only flag
    /// </summary>
    public bool HasHttpOnlyFlag;
}
