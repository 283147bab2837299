/*
 * Decides whether a request header value can be treated as safe. A null or empty value is always
 * safe. Next, a fixed list of exact values is accepted for any header name. Otherwise the
 * lowercased header name selects one validator; each validator is created once in the constructor
 * and reused for every call. Header names with no validator make the value unsafe.
 */
using DalteNo.Utilities;
using LanlaTra.Protect.Validators;

namespace LanlaTra.Protect.RequestLifecycleListeners
{
	public class SafeHeaderChecker
	{
		private readonly AcceptLanguageValidator _acceptLanguageValidator;
		private readonly AcceptEncodingValidator _acceptEncodingValidator;
		private readonly IfModifiedSinceValidator _ifModifiedSinceValidator;
		private readonly ContentLengthValidator _contentLengthValidator;
		private readonly OriginValidator _originValidator;
		private readonly HostValidator _hostValidator;
		private readonly AcceptValidator _acceptValidator;
		private readonly AuthorizationValidator _authorizationValidator;
		private readonly IfNoneMatchValidator _ifNoneMatchValidator;
		private readonly PragmaValidator _pragmaValidator;
		private readonly ConnectionValidator _connectionValidator;

		public SafeHeaderChecker()
		{
			_acceptLanguageValidator = new AcceptLanguageValidator();
			_acceptEncodingValidator = new AcceptEncodingValidator();
			_ifModifiedSinceValidator = new IfModifiedSinceValidator();
			_contentLengthValidator = new ContentLengthValidator();
			_originValidator = new OriginValidator();
			_hostValidator = new HostValidator();
			_acceptValidator = new AcceptValidator();
			_authorizationValidator = new AuthorizationValidator();
			_ifNoneMatchValidator = new IfNoneMatchValidator();
			_pragmaValidator = new PragmaValidator();
			_connectionValidator = new ConnectionValidator();
		}

		public bool IsSafeHeaderValue(string name, string value)
		{
			// The name is not read when the value is empty or matches the exact list below.
			// Otherwise it must be non-null for ToLowerInvariant.
			if (string.IsNullOrEmpty(value))
			{
				return true;
			}

			// This comparison is exact and case-sensitive, which is why both "Keep-Alive" and
			// "keep-alive" are listed. A value such as "0" or "https" passes no matter which
			// header carries it.
			switch (value)
			{
				// Cookie headers
				case "Keep-Alive":
				case "$Version=1":
				// Connection headers
				case "close":
				case "keep-alive":
					return true;
				// Safe accept encoding
				case "application/x-www-form-urlencoded":
				case "gzip,deflate":
				case "gzip, deflate":
				case "gzip, deflate, sdch":
				case "gzip, deflate, br":
				// Safe accept values
				case "*/*":
				case "application/xml":
				case "application/json":
				case "text/xml":
				case "text/json":
				// Cache directives
				case "max-age=0":
				// Safe content lengths
				case "0":
				// Safe forwarded protos
				case "https":
				// Safe port numbers
				case "443":
					return true;
			}

			// Example: name "Content-Language" with value "en-US" misses the exact list,
			// lowercases to "content-language" and is judged by the accept-language validator.
			switch (name.ToLowerInvariant())
			{
				// Shared language headers
				case "accept-language":
				case "content-language":
					return _acceptLanguageValidator.IsSafe(value);
				// Shared encoding headers
				case "accept-encoding":
				case "content-encoding":
					return _acceptEncodingValidator.IsSafe(value);
				//  Shared date headers
				case "if-modified-since":
				case "if-unmodified-since":
					return _ifModifiedSinceValidator.IsSafe(value);
				// Content length header
				case "content-length":
					return _contentLengthValidator.IsSafe(value);
				// Cross origin headers
				case "origin":
					return _originValidator.IsSafe(value);
				// Host header
				case "host":
					return _hostValidator.IsSafe(value);
				// Accept header
				case "accept":
					return _acceptValidator.IsSafe(value);
				// Authorization header
				case "authorization":
					return _authorizationValidator.IsSafe(value);
				// If none match
				case "if-none-match":
					return _ifNoneMatchValidator.IsSafe(value);
				// Pragma
				case "pragma":
					return _pragmaValidator.IsSafe(value);
				case "connection":
					return _connectionValidator.IsSafe(value);
			}

			// Any header not named above, such as "Cookie" or "User-Agent", is unsafe unless its
			// value matched the exact list.
			return false;
		}
	}
}
