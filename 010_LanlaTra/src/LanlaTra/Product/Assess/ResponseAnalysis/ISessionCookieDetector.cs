namespace LanlaTra.Product.Assess.ResponseAnalysis
{
    /// <summary>
    /// Tells whether a cookie name is the session cookie of the application's framework.
    /// </summary>
    public interface ISessionCookieDetector
    {
        bool IsSessionCookie(string name);
    }
}
