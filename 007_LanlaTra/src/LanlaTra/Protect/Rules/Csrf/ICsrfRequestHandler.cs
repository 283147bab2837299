namespace LanlaTra.Protect.Rules.Csrf
{
    /// <summary>
    /// A request's CSRF handler (in .NET Framework hosts NetFrameworkCsrfRequestHandler), kept on
    /// the request's CsrfContext. The built code calls no member through it; the handler's callers
    /// cast to their own type.
    /// </summary>
    public interface ICsrfRequestHandler
    {
    }
}
