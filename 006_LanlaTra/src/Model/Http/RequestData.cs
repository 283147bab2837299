/*
 * Holds the data captured for one HTTP request, with headers and parameters kept as multi-value
 * lists and a body that can be recorded once. RequestDataConverter turns a RequestData into an
 * HttpRequestDTM. Along the way it asks the data masking manager to mask the query string,
 * headers, parameters and body, and it keeps the original value whenever no mask applies. A body
 * stored only as bytes is decoded with the charset from the Content-Type header, through
 * RequestDataExtensions.GetEncodingFromContentType. The extensions also classify static requests
 * and map server protocol strings to HTTP versions.
 */
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.Utilities;
using LanlaTra.Protect.Rules;
using LanlaTra.Sensors;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mime;
using System.Text;

namespace LanlaTra.Model.Http
{
    public class RequestData
    {
        public ProtectContext ProtectContext { get; }

        public string Method { get; }

        public int Port { get; }

        public string Protocol { get; }

        public string Version { get; }

        public string Uri { get; }

        public string QueryString { get; }

        public byte[] BodyBytes { get; private set; }

        public string Body { get; private set; }

        /// <summary>
        /// Shared by SetBody and SetBodyBytes: whichever stores a body first wins, and every later
        /// call to either method is ignored.
        /// </summary>
        public bool BodySet { get; private set; }

        public RequestActivity Activity { get; }

        private string _contentTypeCache;

        /// <summary>
        /// Lists keep repeated names. The caller supplies the dictionaries, so the caller's
        /// comparer decides whether names are matched case-insensitively.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<string>> _parameters;
        private readonly ConcurrentDictionary<string, List<string>> _headers;

        public IEnumerable<KeyValuePair<string, List<string>>> Parameters => _parameters;

        public IEnumerable<KeyValuePair<string, List<string>>> Headers => _headers;

        /// <summary>
        /// These values are host-specific properties
        /// </summary>
        public ConcurrentDictionary<string, object> SupplementalData { get; }

        /// <summary>
        /// A missing header caches null, so the lookup runs again on each access.
        /// </summary>
        public string ContentType => _contentTypeCache ??= GetHeaderValue("Content-Type");

        public const int MaxBodySizeInBytes = 78_000; // Arbitrary size that will allow the TS to truncate using its own logic

        public RequestData(string method, int port, string protocol, string version, string uri, string queryString, ConcurrentDictionary<string, List<string>> parameters, ConcurrentDictionary<string, List<string>> headers, ConcurrentDictionary<string, object> supplementalData, RequestActivity activity, ProtectContext protectContext)
        {
            Method = method;
            Port = port;
            Protocol = protocol;
            Version = version;
            Uri = uri;
            QueryString = queryString;
            SupplementalData = supplementalData;
            Activity = activity;
            ProtectContext = protectContext;

            _parameters = parameters;
            // Headers are required because GetHeaderValue, ContentType and the converter read them
            // directly.
            _headers = headers ?? throw new ArgumentNullException(nameof(headers));
        }

        public void SetBody(string body)
        {
            if (BodySet)
            {
                return;
            }

            // A null or empty body leaves BodySet false, so a later call can still record a body.
            if (body != null && !string.IsNullOrEmpty(body))
            {
                // Example: a 5000-character body is stored as its first 4096 characters plus
                // "...", which is 4099 characters.
                Body = (body.Length > 4096) ? body.Substring(0, 4096) + "..." : body;
                BodySet = true;
            }
        }

        public void SetBodyBytes(byte[] postData)
        {
            if (BodySet)
            {
                return;
            }

            // An empty array still marks the body as set, but GetBodyAsString treats it as no
            // body.
            if (postData != null)
            {
                Logging.GlobalLogger.Trace($"Set POST body to byte[] with length:{postData.Length} for url:{Uri}");
                BodyBytes = postData;
                BodySet = true;
            }
        }

        public string GetHeaderValue(string headerName)
        {
            if (_headers.TryGetValue(headerName, out List<string> values))
            {
                // Repeated headers come back comma-joined; ["a","b"] becomes "a,b".
                return values.Count == 1 ? values[0] : string.Join(",", values);
            }

            return null;
        }

        public IReadOnlyCollection<string> GetParameterValues(string parameterName)
        {
            if (!_parameters.TryGetValue(parameterName, out List<string> values))
            {
                return new List<string>();
            }

            // Returns the stored list itself, so changes made through it reach the dictionary.
            return values;
        }

        public List<string> AddParameters(string name, string val)
        {
            // A new name gets a one-item list, and an existing name has the value appended in
            // place unless it is already there. Example: adding "id"="1" twice leaves ["1"].
            return _parameters.AddOrUpdate(name, new List<string> { val }, (key, list) =>
            {
                if (!list.Contains(val))
                {
                    list.Add(val);
                }
                return list;
            });
        }

        /// <summary>
        /// Simplifies creating a <see cref="RequestData"/> for unit tests.
        /// </summary>
        /// <param name="method">The request method, such as GET or POST.</param>
        /// <param name="absoluteUri">An abolute URI.</param>
        /// <param name="headers">The incoming request headers.</param>
        /// <param name="parameters">The various request parameters.</param>
        public static RequestData CreateForTesting(string method, string absoluteUri, Dictionary<string, string> headers = null, Dictionary<string, string> parameters = null)
        {
            Uri uri = new Uri(absoluteUri);
            // Uri.Query includes the leading '?', so "?a=1" becomes "a=1", and "?" or an empty
            // query becomes "".
            string query = uri.Query.Length > 1 ? uri.Query.Substring(1) : "";

            ConcurrentDictionary<string, List<string>> parametersDictionary = new ConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            if (parameters != null)
            {
                foreach (var parameter in parameters)
                {
                    // With the case-insensitive comparer, keys that differ only by case collapse
                    // into one entry that keeps the first value.
                    parametersDictionary.GetOrAdd(parameter.Key, key => new List<string> { parameter.Value });
                }
            }

            ConcurrentDictionary<string, List<string>> headersDictionary = new ConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    headersDictionary.GetOrAdd(header.Key, key => new List<string> { header.Value });
                }
            }

            ConcurrentDictionary<string, object> supplementalData = new ConcurrentDictionary<string, object>();
            RequestActivity activity = RequestActivity.CreateActivity(method, uri.LocalPath);
            ProtectContext protectContext = new ProtectContext { RequestStarted = true };

            // Protocol is the URI scheme, such as "https", and the version is always "1.1". An
            // implicit port takes the scheme default, for example 443 for https.
            return new RequestData(method, uri.Port, uri.Scheme, "1.1", uri.LocalPath, query, parametersDictionary, headersDictionary, supplementalData, activity, protectContext);
        }
    }

    public class RequestDataConverter : IRequestDataConverter
    {
        private readonly Sensors.Loggers.IDataMaskingManager _dataMaskingManager;
        private readonly Platform.ISensorsEnvironment _sensorsEnvironment;
        public RequestDataConverter(Sensors.Loggers.IDataMaskingManager dataMaskingManager, Platform.ISensorsEnvironment sensorsEnvironment)
        {
            _dataMaskingManager = dataMaskingManager;
            _sensorsEnvironment = sensorsEnvironment;
        }

        /// <summary>
        /// Masks the query string, headers, parameters and body against the user input, then fills
        /// the DTM. The raw Uri is kept alongside its normalized form.
        /// </summary>
        public HttpRequestDTM ConvertToHttpRequestDTM(RequestData request, RequestActivity activity, UserInputDTM userInput = null)
        {
            string normalizedUri = UrlUtil.NormalizeURI(request.Uri);

            string querystring = GetQueryStringWithMaskingApplied(request.QueryString, userInput);
            var headers = GetValuesWithMaskingApplied(request.Headers, userInput, UserInputType.HEADER);
            var parameters = GetValuesWithMaskingApplied(request.Parameters, userInput, UserInputType.PARAMETER);

            string bodyAsString = GetBodyAsString(request);
            // The body is converted to text before masking so that the masking manager can work on
            // content that arrived only as bytes.
            string bodyAsStringWithMaskingApplied = GetBodyWithMaskingApplied(bodyAsString, request.ContentType, userInput);

            var dtm = new HttpRequestDTM()
            {
                Body = bodyAsStringWithMaskingApplied,
                ContextPath = _sensorsEnvironment.AppInfo.VirtualPath,
                Headers = headers,
                Method = request.Method,
                NormalizedUri = normalizedUri,
                Parameters = parameters,
                Port = request.Port,
                Protocol = request.Protocol,
                Querystring = querystring,
                ServerVersionInfo = string.Empty,
                Uri = request.Uri,
                Version = request.Version,
            };

            // The observed route signature is copied only when the activity has recorded one.
            if (activity.SupplementalData.TryGetValue(Sensors.Model.FindingProperties.ObservedRouteSignature, out string observedRouteSignature))
            {
                dtm.ObservedRouteSignature = observedRouteSignature;
            }

            return dtm;
        }

        /// <summary>
        /// Applies the same masking rules to an existing DTM, changing and returning that same
        /// instance. The content type is passed in because the DTM carries no headers lookup of its
        /// own.
        /// </summary>
        public HttpRequestDTM ApplyMasking(HttpRequestDTM request, UserInputDTM userInput, string contentType)
        {
            request.Querystring = GetQueryStringWithMaskingApplied(request.Querystring, userInput);
            request.Headers = GetValuesWithMaskingApplied(request.Headers, userInput, UserInputType.HEADER);
            request.Parameters = GetValuesWithMaskingApplied(request.Parameters, userInput, UserInputType.PARAMETER);
            request.Body = GetBodyWithMaskingApplied(request.Body, contentType, userInput);

            return request;
        }

        private string GetQueryStringWithMaskingApplied(string queryString, UserInputDTM userInput)
        {
            return _dataMaskingManager.TryGetMaskedQueryString(queryString, userInput, out string maskedQueryString) ? maskedQueryString : queryString;
        }

        /// <summary>
        /// This provides a mechanism for dealing with repeated keys.
        /// When we mask, we don't want to lose any of the multi-values
        /// </summary>
        private Dictionary<string, List<string>> GetValuesWithMaskingApplied(IEnumerable<KeyValuePair<string, List<string>>> source, UserInputDTM userInput, UserInputType valueType)
        {
            // The output dictionary uses the default case-sensitive comparer, and the names come
            // from the source as they are.
            Dictionary<string, List<string>> dictionary = new Dictionary<string, List<string>>();

            foreach (var kvp in source)
            {
                var values = kvp.Value;
                // Names with no values are dropped from the output.
                if (values == null || values.Count == 0)
                {
                    continue;
                }

                string name = kvp.Key;

                // Cookie headers are masked value by value through the cookie-specific call
                // instead of being masked as a whole name.
                if (valueType == UserInputType.HEADER && string.Equals("Cookie", name, System.StringComparison.OrdinalIgnoreCase))
                {
                    dictionary[name] = values.Select(x => GetCookieHeaderWithMaskingApplied(x, userInput)).ToList();
                    continue;
                }

                // if ANY of the values were masked, we mask ALL the values.
                // Given that Cookie was removed, it should be unlikely to have both masked and non-masked values for the same name
                if (_dataMaskingManager.TryGetMaskedValue(name, userInput, valueType, out string mask))
                {
                    // The value count is preserved: ["a","b"] becomes [mask, mask].
                    dictionary[name] = values.Select(x => mask).ToList();
                    continue;
                }

                // Unmasked entries share their list with the source rather than being copied.
                dictionary[name] = values;
            }

            return dictionary;
        }

        private string GetCookieHeaderWithMaskingApplied(string originalValue, UserInputDTM userInput)
        {
            return _dataMaskingManager.TryGetMaskedCookieHeader(originalValue, userInput, out string maskedCookieHeader) ? maskedCookieHeader : originalValue;
        }

        private string GetBodyWithMaskingApplied(string body, string contentType, UserInputDTM userInput)
        {
            return _dataMaskingManager.TryGetMaskedRequestBody(body, contentType, userInput, out string maskedBody) ? maskedBody : body;
        }

        private static string GetBodyAsString(RequestData request)
        {
            // A text body takes priority over bytes, because SetBody and SetBodyBytes never both
            // store a body.
            if (!string.IsNullOrEmpty(request.Body))
            {
                return request.Body;
            }

            // Null or empty bytes mean there is no body, which gives a null string.
            if (request.BodyBytes == null || request.BodyBytes.Length == 0)
            {
                return null;
            }

            Encoding encoding = RequestDataExtensions.GetEncodingFromContentType(request.ContentType);
            return encoding.GetString(request.BodyBytes);
        }
    }

    public static class RequestDataExtensions
    {
        public static bool IsStaticRequest(this RequestData data)
        {
            if (ResponseDefinition.IsFileExtensionForSafeFileType(data.Uri))
            {
                return true;
            }

            string acceptHeader = data.GetHeaderValue("Accept");
            return !string.IsNullOrEmpty(acceptHeader)
                    && acceptHeader.Length >= 1
                    && !acceptHeader.StartsWith("*/*")
                    && ResponseDefinition.IsMediaContentType(acceptHeader);
        }

        public static Encoding GetEncodingFromContentType(string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
            {
                return Encoding.UTF8;
            }

            // This shortcut skips parsing for values such as "application/json; charset=utf-8".
            if (contentType.EndsWith("utf-8", System.StringComparison.OrdinalIgnoreCase))
            {
                return Encoding.UTF8;
            }

            string encodingName = null;
            try
            {
                // Parsing failures and a missing charset both fall back to UTF-8 below.
                encodingName = new ContentType(contentType).CharSet;
            }
            catch (System.ArgumentNullException) { /* content type or character set is null */ }
            catch (System.ArgumentException) { /* content type is invalid */ }
            catch (System.FormatException) { /* content type is malformed */ }

            if (string.IsNullOrEmpty(encodingName))
            {
                return Encoding.UTF8;
            }

            try
            {
                // Example: "text/plain; charset=iso-8859-1" gives the Latin-1 encoding, and an
                // unsupported name falls through to UTF-8.
                return Encoding.GetEncoding(encodingName);
            }
            catch (System.ArgumentException) { /* encoding specified in CharSet is not supported */ }

            return Encoding.UTF8;
        }

        /// <summary>
        /// "HTTP/2" and "HTTP/2.0" both map to "2.0". Any other value, including null and "HTTP/3",
        /// gives "1.1".
        /// </summary>
        public static string GetVersionFromServerProtocol(string protocol)
        {
            // https://msdn.microsoft.com/en-us/library/system.web.httprequest.servervariables(v=vs.110).aspx
            // Ex. "HTTP/1.1", "HTTP/1.0".
            return protocol switch
            {
                "HTTP/0.9" => "0.9",
                "HTTP/1.0" => "1.0",
                "HTTP/1.1" => "1.1",
                "HTTP/2.0" => "2.0",
                "HTTP/2" => "2.0",
                _ => "1.1"
            };
        }
    }
}
