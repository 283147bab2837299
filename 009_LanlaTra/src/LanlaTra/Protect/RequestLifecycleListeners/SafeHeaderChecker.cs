/*
 * Decides whether a request header value can be treated as harmless, using a two-stage test. A
 * value that is null, empty, or exactly one of a fixed set of common strings passes whatever the
 * header name. Otherwise the lower-cased header name selects one of eleven validators, each
 * created once per checker and reused on every call. Headers with no matching validator are
 * reported unsafe.
 */
namespace LanlaTra.Protect.RequestLifecycleListeners
{
    using LanlaTra.Protect.Validators;

    public class SafeHeaderChecker
    {
        /// <summary>
        /// Each validator is a single instance per checker, shared by all calls to
        /// IsSafeHeaderValue.
        /// </summary>
        private readonly ConnectionValidator _connectionValidator = new ConnectionValidator();
        private readonly PragmaValidator _pragmaValidator = new PragmaValidator();
        private readonly IfNoneMatchValidator _ifNoneMatchValidator = new IfNoneMatchValidator();
        private readonly AuthorizationValidator _authorizationValidator = new AuthorizationValidator();
        private readonly AcceptValidator _acceptValidator = new AcceptValidator();
        private readonly HostValidator _hostValidator = new HostValidator();
        private readonly OriginValidator _originValidator = new OriginValidator();
        private readonly ContentLengthValidator _contentLengthValidator = new ContentLengthValidator();
        private readonly IfModifiedSinceValidator _ifModifiedSinceValidator = new IfModifiedSinceValidator();
        private readonly AcceptEncodingValidator _acceptEncodingValidator = new AcceptEncodingValidator();
        private readonly AcceptLanguageValidator _acceptLanguageValidator = new AcceptLanguageValidator();
        
        public SafeHeaderChecker()
        {
        }

        public bool IsSafeHeaderValue(string name, string value)
        {
            // Null or empty values count as safe before the header name is even looked at.
            if (string.IsNullOrEmpty(value))
            {
                return true;
            }
            // The match is exact and case-sensitive: both "Keep-Alive" and "keep-alive" pass, but
            // "KEEP-ALIVE" falls through to the name check. A listed value passes under any
            // header, so "X-Custom: 0" is safe.
            switch (value)
            {
                case "Keep-Alive":
                case "keep-alive":
                case "$Version=1":
                case "gzip, deflate, br":
                case "gzip,deflate":
                case "gzip, deflate":
                case "gzip, deflate, sdch":
                case "application/x-www-form-urlencoded":
                case "*/*":
                case "max-age=0":
                case "https":
                case "close":
                case "0":
                case "443":
                case "text/json":
                case "text/xml":
                case "application/json":
                case "application/xml":
                    return true;
            }

            // The name is lower-cased invariantly, so "Accept-Encoding" and "ACCEPT-ENCODING"
            // reach the same validator. Paired names such as accept-language and content-language
            // share one validator. The name must be non-null by this point.
            switch (name.ToLowerInvariant())
            {
                case "accept-language":
                case "content-language":
                    return _acceptLanguageValidator.IsSafe(value);
                case "accept-encoding":
                case "content-encoding":
                    return _acceptEncodingValidator.IsSafe(value);
                case "if-modified-since":
                case "if-unmodified-since":
                    return _ifModifiedSinceValidator.IsSafe(value);
                case "content-length":
                    return _contentLengthValidator.IsSafe(value);
                case "origin":
                    return _originValidator.IsSafe(value);
                case "host":
                    return _hostValidator.IsSafe(value);
                case "accept":
                    return _acceptValidator.IsSafe(value);
                case "authorization":
                    return _authorizationValidator.IsSafe(value);
                case "if-none-match":
                    return _ifNoneMatchValidator.IsSafe(value);
                case "pragma":
                    return _pragmaValidator.IsSafe(value);
                case "connection":
                    return _connectionValidator.IsSafe(value);
            }

            // Any other header name falls through to here. For example, "X-Custom" with value
            // "abc" returns false.
            return false;
        } 
    }
}
