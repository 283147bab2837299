/*
 * Decides whether one HTTP header value can be treated as harmless without deeper inspection. A
 * value passes if it is null or empty, or exactly equals one of a fixed list of common values. It
 * also passes if the validator picked by the header name accepts it. Any header name without a
 * validator is reported unsafe.
 */
using LanlaTra.Protect.Validators;
using System;

namespace LanlaTra.Protect.RequestLifecycleListeners
{
    public class SafeHeaderChecker
    {
        /// <summary>
        /// Each validator is created once per checker and reused across calls, so one
        /// SafeHeaderChecker serves every header it is asked about.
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

        public bool IsSafeHeaderValue(string name, string value)
        {
            // null or empty values are safe
            if (string.IsNullOrEmpty(value))
            {
                return true;
            }

            // This match ignores the header name and is case-sensitive. "0" passes under any
            // header, but "GZIP, DEFLATE" does not match here and falls through to the name-based
            // check.
            switch (value)
            {
                case "application/x-www-form-urlencoded":
                case "application/json":
                case "text/json":
                case "application/xml":
                case "text/xml":
                case "0":
                case "*/*":
                case "443":
                case "https":
                case "keep-alive":
                case "Keep-Alive":
                case "$Version=1":
                case "gzip, deflate, sdch":
                case "gzip, deflate, br":
                case "gzip,deflate":
                case "gzip, deflate":
                case "max-age=0":
                case "close":
                    return true;
            }

            // lower the case of the header name to make checking easier
            var headerName = name.ToLowerInvariant();
            // The name is only read here, after the value checks. A null name with a null, empty
            // or listed value still returns true; otherwise ToLowerInvariant throws
            // NullReferenceException.
            switch (headerName)
            {
                case "connection":
                    return _connectionValidator.IsSafe(value);
                case "pragma":
                    return _pragmaValidator.IsSafe(value);
                case "if-none-match":
                    return _ifNoneMatchValidator.IsSafe(value);
                case "authorization":
                    return _authorizationValidator.IsSafe(value);
                case "accept":
                    return _acceptValidator.IsSafe(value);
                case "host":
                    return _hostValidator.IsSafe(value);
                case "origin":
                    return _originValidator.IsSafe(value);
                case "content-length":
                    return _contentLengthValidator.IsSafe(value);
                // Both conditional date headers share one validator, as do the encoding pair and
                // the language pair below.
                case "if-modified-since":
                case "if-unmodified-since":
                    return _ifModifiedSinceValidator.IsSafe(value);
                case "accept-encoding":
                case "content-encoding":
                    return _acceptEncodingValidator.IsSafe(value);
                case "accept-language":
                case "content-language":
                    return _acceptLanguageValidator.IsSafe(value);
                // Header names not listed, such as "user-agent" or "cookie", are safe only if
                // their value matched the fixed list above.
                default:
                    return false;
            }
        }
    }
}
