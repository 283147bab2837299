/*
 * Classifies request header values as safe or not. IsSafeHeaderValue first accepts empty values
 * and, for any header, a fixed set of common exact values. Other values go to a per-header
 * validator chosen by the lowercased header name. The validators are built once in the constructor
 * and reused on every call. Headers without a validator are reported unsafe.
 */
using LanlaTra.Product.Protect.Validators;

namespace LanlaTra.Product.Protect.RequestLifecycleListeners
{
    public class SafeHeaderChecker
    {
        private readonly ConnectionValidator _connectionValidator;
        private readonly PragmaValidator _pragmaValidator;
        private readonly IfNoneMatchValidator _ifNoneMatchValidator;
        private readonly AuthorizationValidator _authorizationValidator;
        private readonly AcceptValidator _acceptValidator;
        private readonly HostValidator _hostValidator;
        private readonly OriginValidator _originValidator;
        private readonly ContentLengthValidator _contentLengthValidator;
        private readonly IfModifiedSinceValidator _ifModifiedSinceValidator;
        private readonly AcceptEncodingValidator _acceptEncodingValidator;
        private readonly AcceptLanguageValidator _acceptLanguageValidator;

        /// <summary>
        /// One validator instance per header family, created once and shared by every later call to
        /// IsSafeHeaderValue.
        /// </summary>
        public SafeHeaderChecker()
        {
            _connectionValidator = new ConnectionValidator();
            _pragmaValidator = new PragmaValidator();
            _ifNoneMatchValidator = new IfNoneMatchValidator();
            _authorizationValidator = new AuthorizationValidator();
            _acceptValidator = new AcceptValidator();
            _hostValidator = new HostValidator();
            _originValidator = new OriginValidator();
            _contentLengthValidator = new ContentLengthValidator();
            _ifModifiedSinceValidator = new IfModifiedSinceValidator();
            _acceptEncodingValidator = new AcceptEncodingValidator();
            _acceptLanguageValidator = new AcceptLanguageValidator();
        }

        public bool IsSafeHeaderValue(string name, string value)
        {
            // Null or empty values are safe for any name and are accepted before name is read.
            if (string.IsNullOrEmpty(value))
            {
                return true;
            }

            //value
            switch (value)
            {
                // with information loss
                case "Keep-Alive":
                // Matching is exact and case-sensitive, which is why both capitalizations of
                // keep-alive are listed. A value such as "GZIP, DEFLATE" is not matched here and
                // falls through to the name check.
                case "keep-alive":
                case "Keep-Alive$Version=1":
                case "application/x-www-form-urlencoded":
                case "max-age=0":
                case "*/*":
                case "443":
                case "text/json":
                case "text/xml":
                case "https":
                case "gzip,deflate":
                case "close":
                case "0":
                case "application/xml":
                case "application/json":
                case "gzip, deflate":
                case "gzip, deflate, sdch":
                case "gzip, deflate, br":
                    return true;

                default:
                    break;
            }

            // name
            switch (name.ToLowerInvariant())
            {
                // The name lookup ignores case, so "Accept-Language" and "ACCEPT-LANGUAGE" reach
                // the same validator. Related headers share one validator; for example,
                // Content-Encoding uses the Accept-Encoding check. A null name throws here when
                // the value is non-empty and not in the list above.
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

            // Any other header is unsafe: X-Custom with value abc returns false, while X-Custom
            // with value application/json was already accepted by the value list.
            return false;
        }
    }
}
