using System;
using System.Collections.Generic;
using System.Text;
using LanlaTra.Sensors;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using LanlaTra.Protect.Rules.Csrf;
using DalteNo.Utilities;

namespace LanlaTra.Protect.Rules.Csrf
{
    public class CsrfHelper
    {

        /// <summary>
        /// This is the request parameter name that is looked up when validating.
        /// </summary>
        public const string CSRF_TOKEN = "telrario.protect.csrf.token.name";
        private readonly string _csrfInjectionScript;
        private const string BODYTAG_LOWER = "</body";
        private const string BODYTAG_UPPER = "</BODY";
        public const int CSRF_TOKEN_LENGTH = 8;
        public const string TOKEN_VALUE_MARKER = "!TOKEN_VALUE!";

        private static readonly string[] FORM_CONTENT_TYPES = new string[] { "text/plain", "multipart/form-data", "application/x-www-form-urlencoded" };
        private static readonly string[] LOGGER_IN_MARKERS = new string[] { "login", "logon", "auth", "signin", "signon", "verify", "validate" };
        
        private readonly RandomUtil _randomUtil;
        /// <summary>
        /// The cache starts with five common encodings. Other encodings are added on first use by
        /// GetBodyTagBytes.
        /// </summary>
        private readonly Dictionary<Encoding, List<byte[]>> _bodyTagByteCache;

        public CsrfHelper()
        {
            _csrfInjectionScript = Resources.ResourceManager.GetString("CsrfInjectionScript");
            _bodyTagByteCache = PopulateBodyTagCache();
            _randomUtil = new RandomUtil();
        }

        public Dictionary<Encoding, List<byte[]>> PopulateBodyTagCache()
        {
            var encodingBodyTags = new Dictionary<Encoding, List<byte[]>>();

            // Both cases of the closing body tag are encoded per encoding, so a search over raw
            // response bytes can match either case without decoding the response.
            var EncodingTypes = new List<Encoding>
            {
                Encoding.UTF8,
                Encoding.ASCII,
                Encoding.BigEndianUnicode,
                Encoding.UTF32,
                Encoding.Unicode,
            };

            foreach (var encoding in EncodingTypes)
            {
                List<byte[]> bodyTags = new List<byte[]>
                {
                    encoding.GetBytes(BODYTAG_LOWER),
                    encoding.GetBytes(BODYTAG_UPPER)
                };
                encodingBodyTags.Add(encoding, bodyTags);
            }
            return encodingBodyTags;
        }


        /// <summary>
        /// Every check returns early on a skip condition, so a token is validated only on a POST
        /// that looks like a plain browser form submission to a non-login URI.
        /// </summary>
        public static bool ShouldValidateToken(RequestContext request)
        {
            if (!request.Method.Equals("POST", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (IsAjaxRequest(request))
            {
                return false;
            }

            if (HasEmptyUserAgent(request))
            {
                return false;
            }

            if (!IsFormSubmittableContentType(request.ContentType))
            {
                return false;
            }

            // A POST whose Referer host, Origin and Host all agree is treated as the site calling
            // itself and is not checked.
            if (IsOriginAlsoReferer(request))
            {
                return false;
            }

            // This is a substring match. A URI such as "/author/edit" contains "auth" and is
            // skipped too.
            if (IsLoginPage(request.Uri))
            {
                return false;
            }

            return true;
        }

        public static bool ShouldInjectCsrfScript(RequestContext request, int statusCode, string responseContentType)
        {
            // Only plain 200 responses get the script. Redirects, errors and partial content are
            // left untouched.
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

        public List<byte[]> GetBodyTagBytes(Encoding encoding)
        {
            try
            {
                List<byte[]> value;
                // Lookups use the Encoding instance's equality, so an equal encoding created
                // separately reuses the same cached entry.
                _bodyTagByteCache.TryGetValue(encoding, out value);
                if (value != null)
                {
                    return value;
                }
                value = new List<byte[]>
                {
                    encoding.GetBytes(BODYTAG_LOWER),
                    encoding.GetBytes(BODYTAG_UPPER)
                };
                // The cache Dictionary is not locked, so adding to it from concurrent calls can
                // throw. That is logged by the catch below, and the method returns null.
                _bodyTagByteCache.Add(encoding, value);
                return value;
            }
            catch (Exception e)
            {
                Logging.LogError(() => $"{nameof(CsrfHelper)} - Error getting the body tag byte list: {e}");
            }
            return null;
        }
        
        public byte[] GetCsrfScript(Encoding encoding, string token)
        {
            try
            {
                // Every occurrence of the marker in the script resource is replaced with the
                // token.
                var scriptWithToken = _csrfInjectionScript.Replace(TOKEN_VALUE_MARKER, token);
                return encoding.GetBytes(scriptWithToken);
            }
            catch (Exception e)
            {
                Logging.LogError(() => $"{nameof(CsrfHelper)} - Error getting the injected byte array: {e}");
            }
            return null;
        }

        public string GenerateCsrfToken()
        {
            return _randomUtil.GetSecureAlphanumericString(CSRF_TOKEN_LENGTH);
        }

        /// <summary>
        /// Form is submittable if it contains a content type of text/plain OR
        /// multipart/form-data OR application/x-www-form-urlencoded.
        /// </summary>
        public static bool IsFormSubmittableContentType(string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
            {
                return false;
            }

            // This is a prefix match, so parameters are allowed after the type. For example,
            // "multipart/form-data; boundary=x" passes.
            return StringUtil.StartsWithAny(FORM_CONTENT_TYPES, contentType, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Empty user agent implies that the request isn't made by a browser
        /// No valid scripts should be injected and no validation check should occur
        /// </summary>
        public static bool HasEmptyUserAgent(RequestContext request)
        {
            if (string.IsNullOrEmpty(request.GetHeaderValue("User-Agent"))) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// CSRF tokens don't need to be validated in login requests
        /// </summary>
        public static bool IsLoginPage(string uri)
        {
            return StringUtil.ContainsAnyOf(uri, LOGGER_IN_MARKERS, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Framework needed to be calculated in a session value. We check to see if the
        /// request is supported before processing anything of note.
        /// </summary>
        public static bool IsFrameworkSupported(RequestContext requestContext)
        {
            if (requestContext == null || requestContext.Activity == null)
            {
                return false;
            }
            AspNetFramework framework = requestContext.Activity.Framework;
            switch (framework)
            {
                case AspNetFramework.ASP_NET:
                case AspNetFramework.ASP_NET_MVC_2_TO_4:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// AJAX can't support validation or injection of scripts, so this check makes sure
        /// we know when to skip tokenization & script injection if it's an AJAX call
        /// </summary>
        public static bool IsAjaxRequest(RequestContext request)
        {
            if (string.Equals(request.GetHeaderValue("X-Requested-With"),
                                             "XMLHttpRequest", 
                                             StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Response must include a proper content type otherwise
        /// script injection won't be able to happen. The content type must
        /// be set to text/html to support the head and body tags.
        /// </summary>
        public static bool IsTextHtmlContentType(string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
            {
                return false;
            }

            if (contentType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Csrf token checks and body tag injection requires the
        /// GET or POST method to be supported otherwise rule doesn't run.
        /// </summary>
        public static bool IsGetOrPost(string method)
        {
            if (method.Equals("GET", StringComparison.OrdinalIgnoreCase) || method.Equals("POST", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// This is feature on the Ruby agent that will not do csrf checks when the origin,
        /// the referrer and the requested host are the same thing, indicating the site is calling itself. We don't
        /// have any tests to suggest a POST should or shouldn't come from the site and
        /// token checks don't run between page to page activity on an application.
        /// </summary>
        public static bool IsOriginAlsoReferer(RequestContext request)
        {
            bool isReferer = false;
            string referer = request.GetHeaderValue("Referer");
            string origin = request.GetHeaderValue("Origin");
            string host = request.GetHeaderValue("Host");

            if (!string.IsNullOrEmpty(referer) && !string.IsNullOrEmpty(origin) && !string.IsNullOrEmpty(host))
            {
                try
                {
                    origin = TrimOrigin(origin);
                    Uri url = new Uri(referer);
                    isReferer = url.Host == origin &&
                                string.Equals(origin, TrimOrigin(host), StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception e)
                {
                    Logging.LogDebug(() => $"{nameof(CsrfHelper)} - Couldn't parse Referer: {e}");
                }
            }
            return isReferer;
        }

        /// <summary>
        /// Scheme / protocol or port from the origin and just keep the host
        /// </summary>
        public static string TrimOrigin(string origin)
        {
            // A well-formed URL gives its Host directly. If parsing fails, the fallback cuts
            // everything up to "://".
            if (origin.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || origin.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    Uri origUri = new Uri(origin);
                    origin = origUri.Host;
                }
                catch (Exception) {
                    //Because .net does not have an _origin scope like ruby's Telrario#trim_origin()
                    //we need to remove here to the host with a much more tedious string manip approach
                    origin = origin.Substring(origin.IndexOf(":") + 3);
                }
            }

            // Any remaining ":port" is removed. For example, "a.com:8080" becomes "a.com". An IPv6
            // literal would be cut at its first colon.
            int portDelimeter = origin.IndexOf(':');
            if (portDelimeter != -1)
            {
                origin = origin.Substring(0, portDelimeter);
            }
            return origin;
        }

    }
}
