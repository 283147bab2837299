namespace LanlaTra.Protect.Rules.Csrf
{
    public partial class CsrfHelper
    {
        /// <summary>
        /// The key used for determining if the injected form element is in the request.
        /// </summary>
        public const string CSRF_TOKEN = "telrario.protect.csrf.token.name";
        private readonly string csrfScript;
        /// <summary>
        /// Both casings are kept because byte searches in the response cannot ignore case; a
        /// mixed-case tag such as "&lt;/Body" will not match.
        /// </summary>
        private const string BODY_CLOSE_TAG_L = "</body"; // html can be case-insensitive so we will need to store these in both upper and lower cases
        private const string BODY_CLOSE_TAG_U = "</BODY"; // html can be case-insensitive so we will need to store these in both upper and lower cases
        /// <summary>
        /// Despite the name, these are the types an HTML form can submit; matched by prefix so
        /// parameters after ';' are allowed.
        /// </summary>
        private static readonly string[] nonFormSubmittableContentTypes = {"text/plain", "multipart/form-data", "application/x-www-form-urlencoded" }; // we will ignore case when checking these
        private static readonly string[] loginPatterns = { "login", "logon", "auth", "signin", "signon", "verify", "validate" };

        /// <summary>
        /// Token length in characters; GenerateCsrfToken returns exactly this many.
        /// </summary>
        public const int CSRF_TOKEN_LENGTH = 8;
        public const string TOKEN_VALUE_MARKER = "!TOKEN_VALUE!";
    }
}
