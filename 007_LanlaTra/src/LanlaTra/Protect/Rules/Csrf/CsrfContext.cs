/*
 * Holds mutable CSRF state: flags for reading and validation, the session token and the request
 * handler.
 */
namespace LanlaTra.Protect.Rules.Csrf
{
    public class CsrfContext
    {
        public bool ParametersRead { get; set; }
        public bool SessionRead { get; set; }
        public bool Validated { get; set; }
        public string SessionToken { get; set; }
        public ICsrfRequestHandler CsrfRequestHandler { get; set; }
    }
}
