namespace LanlaTra.Protect.Rules.Csrf
{
    /// <summary>
    /// Contains state for CSRF protect to track GET and POST requests.
    /// </summary>
    public class CsrfContext
    {
        /// <summary>
        /// Flags kept per request so parameters and session are read at most once.
        /// </summary>
        public bool ParametersRead { get; set; }

        public bool SessionRead { get; set; }

        public bool Validated { get; set; }

        /// <summary>
        /// Token expected from the session for this request; compared with the posted CSRF_TOKEN
        /// value.
        /// </summary>
        public string SessionToken { get; set; }

        public ICsrfRequestHandler CsrfRequestHandler { get; set; }
    }
}
