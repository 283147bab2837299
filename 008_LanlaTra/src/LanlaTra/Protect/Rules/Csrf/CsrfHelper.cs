using DalteNo.Agent.Extensions;
using DalteNo.Logs;
using DalteNo.Utilities;
using NLog;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;

using System;
using System.Collections.Generic;
using System.Text;

namespace LanlaTra.Protect.Rules.Csrf
{
	/// <summary>
	/// Decides when CSRF tokens are checked or injected and builds the encoded bytes for the
	/// injected script.
	/// </summary>
	public class CsrfHelper
	{
		private readonly string csrfInjectionScript;

		public const string CSRF_TOKEN = "telrario.protect.csrf.token.name";

		/// <summary>
		/// Only the exact lowercase and uppercase spellings are matched; mixed case such as
		/// "&lt;/Body" is not found.
		/// </summary>
		private const string BODY_CLOSING_TAG = "</body";
		private const string BODY_CLOSING_UPPERCASE_TAG = "</BODY";

        public const int CSRF_TOKEN_LENGTH = 8;

		private readonly RandomUtil randomUtil;

		/// <summary>
		/// Keyed by Encoding instance; GetBodyTagBytes adds to it after construction, so reuse of
		/// one helper from several threads may race on this dictionary.
		/// </summary>
		private readonly Dictionary<Encoding, List<byte[]>> encodedHtmlBodyTags;

		public const string TOKEN_VALUE_MARKER = "!TOKEN_VALUE!";

		/// <summary>
		/// Matched as prefixes so values with parameters, such as "multipart/form-data;
		/// boundary=x", still qualify.
		/// </summary>
		private static readonly string[] formSubmittableContentTypes = new string[] { "text/plain", "multipart/form-data", "application/x-www-form-urlencoded" };

		/// <summary>
		/// Values may have login, e.g., "login" or "login.jsf"
		/// </summary>
		private static readonly string[] loginSubstrings = new string[] { "login", "logon", "auth", "signin", "signon", "verify", "validate" };

		public CsrfHelper()
		{
			// Read once per helper; a missing resource leaves this null and GetCsrfScript then
			// logs and returns null.
			csrfInjectionScript = Resources.ResourceManager.GetString("CsrfInjectionScript");
			encodedHtmlBodyTags = PopulateBodyTagCache();

			randomUtil = new RandomUtil();
		}

        /// <summary>
        /// Populates a cache of the string </body which can then be checked against the response
        /// </summary>
		public Dictionary<Encoding, List<byte[]>> PopulateBodyTagCache()
		{
			// Both spellings of the closing tag are stored per encoding so response bytes can be
			// compared without decoding.
			Dictionary<Encoding, List<byte[]>> cache = new Dictionary<Encoding, List<byte[]>>();
			List<Encoding> encodings = new List<Encoding>
			{
				Encoding.UTF8,
				Encoding.ASCII,
				Encoding.BigEndianUnicode,
				Encoding.UTF32,
				Encoding.Unicode
			};

			// Each encoding yields different bytes for the same tag, e.g. "</body" is 6 bytes in
			// UTF-8 and 12 in UTF-16.
			foreach (Encoding encoding in encodings)
			{
				List<byte[]> byteList = new List<byte[]>();
				byteList.Add(encoding.GetBytes(BODY_CLOSING_TAG));
				byteList.Add(encoding.GetBytes(BODY_CLOSING_UPPERCASE_TAG));
				cache.Add(encoding, byteList);
			}

			return cache;
		}

        /// <summary>
        /// Determines if the token validation check should be performed.
        /// 
        /// There are many checks, and all of them pretty quick and low cost.
        /// </summary>
        /// <param name="request"></param>
        /// <returns>True if we should validate, i.e., if everything checks out</returns>
		public static bool ShouldValidateToken(RequestContext request)
		{
			// If it's a POST (most, or all, CSRF attacks happen with POSTs ...)
			if (request.Method.Equals("POST", StringComparison.OrdinalIgnoreCase))
			{
				// And it's not ajax (since we're going to skip ajax and I think ajax is a more common place
				// for errors on our part, let's check for ajax before doing any other work)
				if (!IsAjaxRequest(request))
				{
					// And has content header of urlencoded form / multipart / text plain
					if (IsFormSubmittableContentType(request.ContentType))
					{
						// And has a user agent
						if (!HasEmptyUserAgent(request))
						{
							// And Origin does not match the host from Referer
							if (!IsOriginAlsoReferer(request))
							{
								// And not on a login page
								if (!IsLoginPage(request.Uri))
								{
									// Then we're done
									return true;
								}
							}
						}
					}
				}
			}

            // Any failed condition in the nested checks above ends here, so validation is skipped
            // unless every one passed.
            return false;
        }

        /// <summary>
        /// Checks if the request should have the script injected.
        /// 
        /// Fairly quick and low cost check.
        /// </summary>
        public static bool ShouldInjectCsrfScript(RequestContext request, int statusCode, string responseContentType)
        {
            // If the status code is 200
            if (statusCode == 200)
            {
                // And it's a GET or POST
                if (IsGetOrPost(request.Method))
                {
                    // And the framework is supported
                    if (IsFrameworkSupported(request))
                    {
                        // And the content type is "text/html"
                        if (IsTextHtmlContentType(responseContentType))
                        {
                            // And it's not ajax
                            if (!IsAjaxRequest(request))
                            {
                                // Then we're done
                                return true;
                            }
                        }
                    }
				}
            }

            // Any failed condition above ends here, so injection requires status 200, GET or POST,
            // a supported framework, an HTML response and a non-ajax request together.
            return false;
        }

        /// <summary>
        /// Sets up the text that will be looked for and replaced in HTML to inject the CSRF script token.
        /// </summary>
		public List<byte[]> GetBodyTagBytes(Encoding encoding)
		{
			try
			{
				// Encodings not in the preset list are built on first request and kept for later
				// calls.
				if (!encodedHtmlBodyTags.TryGetValue(encoding, out List<byte[]> list))
				{
					// Not in the cache, just make the list and cache it for next time
					list = new List<byte[]>
					{
						encoding.GetBytes(BODY_CLOSING_TAG),
						encoding.GetBytes(BODY_CLOSING_UPPERCASE_TAG)
					};
					encodedHtmlBodyTags.Add(encoding, list);
				}

				return list;
			}
			catch (Exception e)
			{
				Logging.LogError(() => $"{nameof(CsrfHelper)} - Error getting the body tag byte list: {e}");
			}

			// Callers get null, not an empty list, when building the tag bytes failed.
			return null;
		}

        /// <summary>
        /// Replaces the placeholder text in the csrf javascript with the generated token.
        /// </summary>
		public byte[] GetCsrfScript(Encoding encoding, string token)
		{
			try
			{
				// Every occurrence of the marker is replaced; a null token throws inside Replace
				// and ends in the null return below.
				string csrfScriptWithToken = csrfInjectionScript.Replace(TOKEN_VALUE_MARKER, token);
				return encoding.GetBytes(csrfScriptWithToken);
			}
			catch (Exception e)
			{
				Logging.LogError(() => $"{nameof(CsrfHelper)} - Error getting the injected byte array: {e}");
			}

            // Null signals failure to build the script so callers can skip injection.
            return null;
        }

        /// <summary>
        /// Generates an ~8 character token (string) consisting of lower and uppercase letters along with numbers.
        /// </summary>
		public string GenerateCsrfToken()
		{
			// Always CSRF_TOKEN_LENGTH characters, drawn from a secure random source.
			return randomUtil.GetSecureAlphanumericString(CSRF_TOKEN_LENGTH);
		}

        /// <summary>
        /// Checks if the Content-Type header contains one of the form submittable content types.
        /// 
        /// multipart/form-data - The content type is used in uploading files and forms
        /// x-www-form-urlencoded - The default content type and used in forms
        /// 
        /// See:https://en.wikipedia.org/wiki/Cross-site_request_forgery#Synchronizer_token_pattern
        /// </summary>
		public static bool IsFormSubmittableContentType(string contentType)
		{
            // Text plain is also allowed, although not commonly used anymore.
            if (string.IsNullOrEmpty(contentType))
			{
				// A missing Content-Type is never treated as a form post.
				return false;
			}

			return StringUtil.StartsWithAny(formSubmittableContentTypes, contentType, StringComparison.OrdinalIgnoreCase);
		}

        /// <summary>
        /// Checks if the User-Agent is set or empty.
        /// 
        /// An empty user-agent is a good indicator that the request is being made from a custom client
        /// e.g. a webcrawler or programmic mean.  Therefore, it cannot be CSRF.
        /// 
        /// See: https://stackoverflow.com/questions/35298023/threat-model-as-unbelievable-as-it-sounds-a-csrf-where
        /// </summary>
        public static bool HasEmptyUserAgent(RequestContext request)
		{
			// Null and empty header values are both treated as a missing user agent.
			if (string.IsNullOrEmpty(request.GetHeaderValue("User-Agent")))
			{
				return true;
			}

			return false;
		}

        /// <summary>
        /// Checks if the current URI is a login page.
        /// 
        /// Users not logged in wont have a session token.  Therefore, we will never inject the script.
        /// But as a best practice we don't want to check on login pages to avoid extra overhead. 
        /// </summary>
		public static bool IsLoginPage(string uri)
		{
			// Substring match anywhere in the URI, ignoring case, so "/AuthorList" also counts as
			// a login page.
			return StringUtil.ContainsAnyOf(uri, loginSubstrings, StringComparison.OrdinalIgnoreCase);
		}

        /// <summary>
        /// Checks if the current framework is supported.
        /// </summary>
		public static bool IsFrameworkSupported(RequestContext requestContext)
		{
			// Covers both a null request context and a request with no activity.
			if (requestContext?.Activity == null)
			{
				return false;
			}

			switch (requestContext.Activity.Framework)
			{
				case global::DalteNo.TeamServerMessages.AspNetFramework.Classic:
				case global::DalteNo.TeamServerMessages.AspNetFramework.IIS:
					return true;
				default:
					return false;
			}
		}

        /// <summary>
        /// Determines if the request is an AJAX request.
        /// </summary>
		public static bool IsAjaxRequest(RequestContext request)
		{
			// Only the exact value "XMLHttpRequest", in any case, marks a request as ajax.
			if (string.Equals(request.GetHeaderValue("X-Requested-With"), "XMLHttpRequest", StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}

			return false;
		}

        /// <summary>
        /// Determines if the content type is "text/html"
        /// </summary>
		public static bool IsTextHtmlContentType(string contentType)
		{
			// Some requests (like GETs for css) may not have a content type, so return false
			if (string.IsNullOrEmpty(contentType))
			{
				return false;
			}

			// Prefix match so "text/html; charset=utf-8" still counts.
			if (contentType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}

			return false;
		}

        /// <summary>
        /// Determines if the request method is GET or POST
        /// </summary>
        public static bool IsGetOrPost(string method)
		{
			// Throws on a null method; callers pass the request's method directly.
			if (method.Equals("GET", StringComparison.OrdinalIgnoreCase) || method.Equals("POST", StringComparison.OrdinalIgnoreCase)) {
				return true;
			}

			return false;
		}

        /// <summary>
        /// If both the Referer and Origin headers are the same it is a good indicator that the request originated
        /// on this page.
        /// 
        /// Comparing the domain of the referer to origin gives us an extra layer of security at the cost of compatibility and in
        /// some cases a security hole.
        /// </summary>
		public static bool IsOriginAlsoReferer(RequestContext request)
		{
			// Stays false when either header is missing or the Referer cannot be parsed, which
			// makes the caller go on to validate.
			bool isSame = false;
			string referer = request.GetHeaderValue("Referer");
			string origin = request.GetHeaderValue("Origin");
			if (!string.IsNullOrEmpty(referer) && !string.IsNullOrEmpty(origin))
			{
				try
				{
					origin = TrimOrigin(origin);
					Uri refererUri = new Uri(referer);
					string host = TrimOrigin(request.GetHeaderValue("Host"));
					isSame = refererUri.Host == origin && string.Equals(origin, host, StringComparison.OrdinalIgnoreCase);
				}
				catch (Exception e)
				{
					Logging.LogDebug(() => $"{nameof(CsrfHelper)} - Couldn't parse Referer: {e}");
				}
			}

			return isSame;
		}

        /// <summary>
        /// Helper to remove http/s and port number from origin header
        /// e.g. https://shop.example:1337 -> shop.example
        /// </summary>
        /// <param name="origin"></param>
        /// <returns>Trimmed Header</returns>
		public static string TrimOrigin(string origin)
		{
			// Get rid of scheme (e.g., "http://" or "https://"
			if(origin.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || origin.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
			{
				// Uri parsing is tried first because it also strips any path and port.
				try
				{
					// Get the host name
					origin = new Uri(origin).Host;
				}
				catch (Exception)
				{
					//Instead of checking URI, refactored to skip "http(s)://portion"
					origin = origin.Substring(origin.IndexOf(":") + 3);
				}
			}

			// Get rid of port number if present (e.g., "shop.example:8080"
			int idx = origin.IndexOf(':');
			// Drops a port left after the fallback path or on an Origin without a scheme, e.g.
			// "shop.example:8080" becomes "shop.example".
			if (idx != -1)
			{
				origin = origin.Substring(0, idx);
			}
			return origin;
		}
	}
}
