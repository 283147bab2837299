/*
 * Holds one HTTP request's method, port, scheme, path, query, parameters and headers, plus an
 * optional body that is captured at most once. The body arrives as text, which is cut to a
 * character cap, or as bytes, either passed in or copied into a buffer sized by a byte cap.
 * BodySet lets the first setter that stores a body win and makes later calls no-ops. Content type
 * and normalized URI are computed on first read and cached. A test factory builds an instance from
 * an absolute URI and plain dictionaries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.Utilities;
using NLog;

namespace LanlaTra.Model.Http
{
    public class RequestData
    {
        public const int MaxBodySizeInCharacters = 1024 * 4;

        /// <summary>
        /// 16384 bytes, four times the character cap.
        /// </summary>
        public const int MaxBodySizeInBytes = 1024 * 4 * 4;

        private static readonly ILogger Logger = NLogManager.CreateLogger("RequestData");

        private static readonly char[] HeaderValueSeparatorChars = new[] { ',' };

        /// <summary>
        /// Null means not yet computed; if the computed value is itself null, it is computed again
        /// on every read.
        /// </summary>
        private string _contentTypeCache;

        private string _normalizedUriCache;

        private readonly ConcurrentDictionary<string, List<string>> _parameters;

        private readonly ConcurrentDictionary<string, List<string>> _headers;

        public string Method { get; }

        public int? Port { get; }

        public string Protocol { get; }

        public string Version { get; }

        public string Uri { get; }

        public string StandardNormalizedUri =>
            _normalizedUriCache ?? (_normalizedUriCache = UrlUtil.NormalizeURI(Uri));

        public string QueryString { get; }

        public IEnumerable<KeyValuePair<string, List<string>>> Parameters => _parameters;

        public IEnumerable<KeyValuePair<string, List<string>>> Headers => _headers;

        public string Body { get; private set; }

        public byte[] BodyBytes { get; private set; }

        public bool BodySet { get; private set; }

        public string ContentType => _contentTypeCache ?? (_contentTypeCache = GetHeaderValue("Content-Type"));

        public RequestData(string method, int? port, string protocol, string version, string uri, string queryString,
            ConcurrentDictionary<string, List<string>> parameters, ConcurrentDictionary<string, List<string>> headers)
        {
            Method = method;
            Port = port;
            Protocol = protocol;
            Uri = uri;
            QueryString = queryString;
            Version = version;
            _parameters = parameters ?? new ConcurrentDictionary<string, List<string>>();
            // Headers are required, while missing parameters become an empty dictionary.
            _headers = headers ?? throw new ArgumentNullException(nameof(headers));
        }

        public void SetBody(string body)
        {
            // Once any setter has stored a body, later text or byte bodies are ignored.
            if (BodySet)
            {
                return;
            }

            // A null or empty body leaves BodySet false, so a later call can still set one.
            if (body == null || string.IsNullOrEmpty(body))
            {
                return;
            }

            Body = TruncateBodyString(body);
            BodySet = true;
        }

        private static string TruncateBodyString(string bodyString)
        {
            var dataSize = bodyString.Length;

            if (dataSize > MaxBodySizeInCharacters)
            {
                // For example, a 5000-character body becomes its first 4093 characters plus "...",
                // which is exactly 4096 characters.
                bodyString = bodyString.Substring(0, MaxBodySizeInCharacters - 3) + "...";
            }

            return bodyString;
        }

        public void SetBodyBytes(byte[] postData)
        {
            // An empty array is ignored like null and leaves BodySet false.
            if (BodySet || postData == null || postData.Length <= 0)
            {
                return;
            }

            Logger.Trace($"Set POST body to byte[] with length: {postData.Length} for url: {Uri}");

            BodySet = true;
            // Stores the caller's array reference as is; the bytes are not limited to the byte cap
            // here.
            BodyBytes = postData;
        }

        public async Task SetTruncatedBodyBytesAsync(long incomingByteCount, Func<byte[], Task> copier)
        {
            if (BodySet)
            {
                return;
            }

            // For example, 100000 incoming bytes give a 16384-byte buffer, while 200 give a
            // 200-byte buffer; a count of zero gives an empty buffer, which SetBodyBytes then
            // ignores.
            var bodySize = Math.Min(incomingByteCount, MaxBodySizeInBytes);
            var bodyBuffer = new byte[bodySize];

            // The copier must fill the buffer it is handed; only that many bytes of the incoming
            // data are kept.
            await copier(bodyBuffer);

            // SetBodyBytes checks BodySet again, so if a body was stored while the copier ran,
            // this buffer is dropped.
            SetBodyBytes(bodyBuffer);
        }

        public void SetTruncatedBodyBytes(long incomingByteCount, Action<byte[]> copier)
        {
            if (BodySet)
            {
                return;
            }

            var bodySize = Math.Min(incomingByteCount, MaxBodySizeInBytes);
            var bodyBuffer = new byte[bodySize];

            copier(bodyBuffer);

            SetBodyBytes(bodyBuffer);
        }

        public string GetHeaderValue(string headerName)
        {
            if (headerName == null)
            {
                return null;
            }

            if (!_headers.TryGetValue(headerName, out var headerValues))
            {
                return null;
            }

            // A single value is returned unchanged; several are joined, e.g. ["a", "b"] gives
            // "a,b", and an empty list gives "".
            if (headerValues.Count == 1)
            {
                return headerValues[0];
            }

            return string.Join(",", headerValues);
        }

        public IReadOnlyCollection<string> GetParameterValues(string parameterName)
        {
            // An unknown name gets a fresh empty list; a known name returns the stored list
            // itself, so later AddParameters calls show up in it.
            return _parameters.TryGetValue(parameterName, out var parameterValues)
                ? parameterValues
                : new List<string>();
        }

        public List<string> AddParameters(string name, string val)
        {
            // A new name starts a one-element list; for an existing name the value is appended
            // unless the list already holds an equal string. The resulting list is returned.
            return _parameters.AddOrUpdate(
                name,
                new List<string> {val},
                (key, list) =>
                {
                    if (!list.Contains(val))
                    {
                        list.Add(val);
                    }

                    return list;
                });
        }

        public bool IsConnectionSecure()
        {
            if ("https".Equals(Protocol, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Only the first stored value is read, and only the part before its first comma, e.g.
            // "https, http" gives "https" and so true; the match ignores case and surrounding
            // spaces.
            if (_headers.TryGetValue("X-Forwarded-Proto", out var headerValues) && headerValues.Count > 0)
            {
                var headerValue = headerValues[0];
                if (!string.IsNullOrWhiteSpace(headerValue))
                {
                    var firstValue = headerValue.Split(HeaderValueSeparatorChars, 2)[0];
                    if ("https".Equals(firstValue?.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public static RequestData CreateForTesting(
            string      method,
            string      absoluteUri,
            Dictionary< string, string >    headers     = null,
            Dictionary< string, string >    parameters  = null )
        {
            var uri = new Uri( absoluteUri );

            // Uri.Query keeps its leading "?", which is stripped here; an empty query or a lone
            // "?" gives "".
            var queryString = uri.Query.Length > 1
                                ? uri.Query.Substring( 1 )
                                : "";
            
            // Keys ignore case, and each parameter gets a one-element list.
            var queryParameters =
                new ConcurrentDictionary< string, List< string > >( StringComparer.OrdinalIgnoreCase );
            
            if ( parameters != null )
                foreach ( var parameter in parameters )
                    queryParameters.GetOrAdd( parameter.Key, key => new List< string >( new []
                                                                                        {
                                                                                            parameter.Value
                                                                                        } ) );

            var requestHeaders =
                new ConcurrentDictionary< string, List< string > >( StringComparer.OrdinalIgnoreCase );
            
            if ( headers != null )
                foreach ( var header in headers )
                    if ( header.Key != null )
                        requestHeaders.GetOrAdd( header.Key, key => new List< string >( new[] { header.Value } ) );
            
            // Version is fixed at "1.1", Uri receives only the path, and Port comes from
            // System.Uri, which supplies the scheme's default port when none is given.
            return new RequestData( method,
                                    uri.Port,
                                    uri.Scheme,
                                    "1.1",
                                    uri.LocalPath,
                                    queryString,
                                    queryParameters,
                                    requestHeaders );
        }
    }
}
