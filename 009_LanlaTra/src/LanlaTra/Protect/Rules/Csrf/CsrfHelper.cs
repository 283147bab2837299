using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Sensors;
using NLog;
using System;
using System.Collections.Generic;
using DalteNo.TeamServerMessages;
using System.Text;

namespace LanlaTra.Protect.Rules.Csrf
{
    public partial class CsrfHelper
    {
        private readonly RandomUtil randomUtil;
        /// <summary>
        /// Keyed by Encoding instance; GetBodyTagBytes adds new encodings to it without locking.
        /// </summary>
        private readonly Dictionary<Encoding, List<byte[]>> bodyTagCache;

        /// <summary>
        /// Generates an 8 character alphanumeric token for the CSRF protect rule using a secure random number generator.
        /// </summary>
        /// <returns>String the length of CSRF_TOKEN_LENGTH</returns>
        public string GenerateCsrfToken()
        {
            return randomUtil.GetSecureAlphanumericString(CSRF_TOKEN_LENGTH);
        }

        public CsrfHelper()
        {
            csrfScript = Resources.CsrfInjectionScript; 
             // Precomputing the common encodings avoids encoding the tag on every response.
             bodyTagCache = PopulateBodyTagCache(); // we call this once and store the cache for the run time
            randomUtil = new RandomUtil();
        }

        /// <summary>
        /// Populates the cache of body close tags for easy byte searching during response. We populate all potential
        /// encodings of the </body or </BODY tags since we will be reading the bytes from any kind of request or response.
        /// </summary>
        /// <returns>Dictionary of Encodings mapping to a list of lowercase and uppercase </body tag bytes.</returns>
        public Dictionary<Encoding, List<byte[]>> PopulateBodyTagCache()
        {
            var cache = new Dictionary<Encoding, List<byte[]>>();
            foreach (var encoding in new List<Encoding> {
                Encoding.UTF8, Encoding.ASCII, Encoding.BigEndianUnicode, Encoding.UTF32, Encoding.Unicode })
            {
                var byteList = new List<byte[]>
                {
                    encoding.GetBytes(BODY_CLOSE_TAG_L),
                    encoding.GetBytes(BODY_CLOSE_TAG_U)
                };
                cache.Add(encoding, byteList);
            }
            return cache;
        }

        /// <summary>
        /// Checks if the incoming request should validate a CSRF token.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static bool ShouldValidateToken(RequestContext request)
        {
            // Only POSTs can need a token; each later check exempts a kind of POST that would not
            // carry the injected token.
            if (!request.Method.Equals("POST", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (IsAjaxRequest(request))
            {
                // we exclude any POSTS with a X-Requested-With: XmlHttpRequest
                // header since these contain data which change without user navigation.
                return false;
            }

            if (HasEmptyUserAgent(request))
            {
                // if there is no user-agent it is a server-side call, and thus will not have a session token
                return false;
            }

            if (!IsFormSubmittableContentType(request.ContentType))
            {
                return false;
            }

            // A same-host Origin and Referer is treated as proof of a same-site post, so no token
            // is required.
            if (IsOriginAlsoReferer(request))
            {
                return false;
            }

            // Login-like URIs are exempt, probably because a session token may not yet exist;
            // matching is substring and case-insensitive, so "/authors" is exempt too.
            if (IsLoginPage(request.Uri))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks if the response to the incoming request should have the CSRF script injected.
        /// </summary>
        public static bool ShouldInjectCsrfScript(RequestContext request, int statusCode, string responseContentType)
        {
            // Only successful responses are modified; redirects and error pages are left
            // untouched.
            if (statusCode != 200)
            {
                return false;
            }

            if (!IsGetOrPost(request.Method))
            {
                return false;
            }

            if (!IsFrameworkSupported(request))
            {
                return false;
            }

            // Only HTML responses have a </body tag to inject into; a null or empty type returns
            // false.
            if (!IsTextHtmlContentType(responseContentType))
            {
                return false;
            }

            if (IsAjaxRequest(request))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks if the incoming request is submitted through an html form, and can thus submit a CSRF token. Ignores case when
        /// checking for the MIME type, which is case insensitive.
        ///
        /// ContentType is everything before first ; in HTTP contentType header
        /// Examples
        ///Content-Type: multipart/form-data; boundary=AaB03x
        ///Content-Type: application/x-www-form-urlencoded
        /// </summary>
        /// <returns>true if Content-Type is text/plain, multipart/form-data or application/x-www-form-urlencoded</returns>
        public static bool IsFormSubmittableContentType(string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
            {
                return false;
            }

            // Prefix match ignoring case, e.g. "Multipart/Form-Data; boundary=x" qualifies, while
            // "application/json" does not.
            return StringUtil.StartsWithAny(nonFormSubmittableContentTypes, contentType, StringComparison.OrdinalIgnoreCase);
        }

        public static bool HasEmptyUserAgent(RequestContext request)
        {
            string ua = request.GetHeaderValue("User-Agent");
            if (String.IsNullOrEmpty(ua))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// @return whether this is a login page by checking uri for (login|logon|auth|signin|signon|verify|validate)
        /// </summary>
        public static bool IsLoginPage(string uri)
        {
            // A null uri is handled by StringUtil.ContainsAnyOf, whose behaviour is not relied on
            // here.
            return StringUtil.ContainsAnyOf(uri, loginPatterns, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Check the framework. CSRF should only be supported for ASP.NET.
        /// </summary>
        /// <param name="requestContext">Dependency injection that espouses all useful data about the current context</param>
        /// <returns>True if the framework is supported.</returns>
        public static bool IsFrameworkSupported(RequestContext requestContext)
        {
            if (requestContext is null ||
                requestContext.Activity is null)
            {
                return false;
            }

            switch (requestContext.Activity.Framework)
            {
                case AspNetFramework.Core:
                case AspNetFramework.FullFramework:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Check for the "X-Requested-With" that indicates an Ajax Request
        /// </summary>
        public static bool IsAjaxRequest(RequestContext request)
        {
            // Only the exact XMLHttpRequest value, ignoring case, counts; a missing header gives
            // false.
            if (String.Equals(request.GetHeaderValue("X-Requested-With"), "XMLHttpRequest", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }
        public static bool IsTextHtmlContentType(string contentType)
        {
            if (String.IsNullOrEmpty(contentType))
            {
                return false;
            }

            if (!contentType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }

        public static bool IsGetOrPost(string method)
        {
            // A null method throws here; callers pass the request method.
            if (method.Equals("GET", StringComparison.OrdinalIgnoreCase) )
            {
                return true;
            }
            if (method.Equals("POST", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tests that this request is for the resource and not an embedded resource or ajax request. Ensures that the Origin and Referer
        /// value are also the same, and that they match the requested Host, for CSRF protection.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static bool IsOriginAlsoReferer(RequestContext request)
        {
            bool result = false;

            string referer = request.GetHeaderValue("Referer");
            string origin = request.GetHeaderValue("Origin");
            string requestHost = request.GetHeaderValue("Host");
            // All three headers must be present; if any is missing the result stays false and a
            // token is required.
            if (!String.IsNullOrEmpty(referer) && !String.IsNullOrEmpty(origin) && !String.IsNullOrEmpty(requestHost))
            {
                try
                {
                    // trim port off of Origin and Host headers in case there was one
                    origin = TrimOrigin(origin);
                    requestHost = TrimOrigin(requestHost);
                    // Referer is a full URL, so its host is taken with Uri, while Origin and Host
                    // are trimmed by hand.
                    var host = new Uri(referer).Host;
                    result = host == origin &&
                             String.Equals(origin, requestHost, StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception e)
                {
                    // Parse failures leave the result false, so the request still requires a
                    // token.
                    Logging.LogDebug(() => $"{nameof(CsrfHelper)} - Couldn't parse Referer: {e}");
                }
            }
            return result;
        }
        public static string TrimOrigin(string origin)
        {
            // strip off scheme and port if there
            if (origin.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                origin.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // Uri drops the scheme, port and any path.
                try {
                    origin = new Uri(origin).Host;
                }
                catch (Exception)
                {
                    // if parsing the Uri fails for some reason, strip the scheme manually
                    origin = origin.Substring(origin.IndexOf(":")+3);
                }
            }


            // The text before the first ':' is kept. A bracketed IPv6 literal would be cut at its
            // first colon.
            int idxOfColon = origin.IndexOf(':');

            if (idxOfColon != -1) // -1 indicates not found
            {
                origin = origin.Substring(0, idxOfColon);
            }
            return origin;
        }

        /// <summary>
        /// Returns the list of byte arrays for the given encoding that should match </body or </BODY.
        /// </summary>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public List<byte[]> GetBodyTagBytes(Encoding encoding)
        {
            try
            {

                // An encoding missing from the cache is computed on first use, then stored.
                if (!bodyTagCache.TryGetValue(encoding, out var targetBytes))
                {
                    targetBytes = new List<byte[]>
                    {
                        encoding.GetBytes(BODY_CLOSE_TAG_L),
                        encoding.GetBytes(BODY_CLOSE_TAG_U)
                    };
                    bodyTagCache.Add(encoding, targetBytes); // cache it for next time
                }

                return targetBytes;
            }
            catch (Exception e)
            {
                Logging.LogError(() => $"{nameof(CsrfHelper)} - Error getting the body tag byte list: {e}");
            }

            // Null is returned only when encoding fails; callers must handle null.
            return null; // no encoding
        }

        /// <summary>
        /// Returns the script bytes with the token given as input if TOKEN_VALUE_MARKER is present
        /// </summary>
        /// <param name="encoding"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public byte[] GetCsrfScript(Encoding encoding, string token)
        {
            try {
                // With no marker in the script, the template is returned unchanged. A null token
                // throws, which leads to a null return.
                string script = csrfScript.Replace(TOKEN_VALUE_MARKER, token);
                return encoding.GetBytes(script);
            }
            catch (Exception e)
            {
                Logging.LogError(() => $"{nameof(CsrfHelper)} - Error getting the injected byte array: {e}");
            }
            return null;
        }

    }
}
