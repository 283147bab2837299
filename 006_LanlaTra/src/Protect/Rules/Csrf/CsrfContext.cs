using LanlaTra.Protect.Rules.Csrf;
using System;

namespace LanlaTra.Protect.Rules.Csrf
{
    /// <summary>
    /// Per-request CSRF state that is shared between validation and script injection.
    /// </summary>
    public class CsrfContext
    {
        /// <summary>
        /// This is set to true if we read a parameter in the request context.
        /// It's important this getting or the concept of a parameter because 
        /// a parameter can be encoded as json, xml, soap, multipart form data,
        /// or the traditional name=value&name=value query string. We need to normalize
        /// this then mark that a parameter was actually read
        /// </summary>
        public bool ParametersRead { get; set; }
        /// <summary>
        /// If the session value is true, that means the applicaiton (or at least one sensor)
        /// has detected a valid session and activated a session. This helps us narrow down
        /// when scripts should or shouldn't be injected and why.
        /// </summary>
        public bool SessionRead { get; set; }
        /// <summary>
        /// Validated is set to true if the CSRF protection rule has attempted validation.
        /// It's set to true in the event that validation is not needed or after it's done.
        /// In rare circumstances a request can be checked twice from the same service /
        /// servlet in which validation status helps prevent multiple checks
        /// </summary>
        public bool Validated { get; set; }
        /// <summary>
        /// The session token is expected and should be found in all Tokens values or the request
        /// will fail and trigger the CSRF protection rule.
        /// </summary>
        public string SessionToken { get; set; }
        /// <summary>
        /// Helps OnHeaderCommitted know which request handler to use. The request handler
        /// can't be directly passed in, nor can the values in the function signature (say we could do an
        /// Action delegate) due to the fact that the only values that are retained are in the native code.
        /// The native code can only call static methods and gets passed in instance specific data via a
        /// long containing an int handle.
        /// </summary>
        public ICsrfRequestHandler CsrfRequestHandler { get; set; }
    }
}
