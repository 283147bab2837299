using System.Collections.Generic;
using LanlaTra.Model;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.CookieRules;

/// <summary>
/// Represents an HTTP header that has the Set-Cookie.  This object is created by converting the HTTP headers from the
/// response into this specialized object.
/// </summary>
public record SetCookieHeader
{
    /// <summary>
    /// Fields are public and mutable, and record equality compares the Cookies list by reference,
    /// not by content.
    /// </summary>
    public TelrarioHttpHeader HttpHeader;
    public List<ParsedCookie> Cookies;

    /// <param name="httpHeader">Original http header</param>
    /// <param name="cookies">cookies found in the header</param>
    public SetCookieHeader(TelrarioHttpHeader httpHeader, List<ParsedCookie> cookies)
    {
        HttpHeader = httpHeader;
        Cookies = cookies;
    }
}
