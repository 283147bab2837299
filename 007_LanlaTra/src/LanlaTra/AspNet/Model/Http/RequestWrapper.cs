/*
 * Adapts an AspNet request into the values the request factories read. The constructor fixes port,
 * scheme, query, path, full URL and content length once. It takes them from the unvalidated
 * request Uri and falls back to server variables when that Uri can't be read. Client IP, remote
 * address, protocol, forwarded-for, headers and query string are exposed as Lazy values, read only
 * when their Value is taken. Every server-variable read goes through GetServerVariable, which
 * prefers the System.Web.HttpRequest lookup when the raw request object is one.
 */
namespace LanlaTra.AspNet.Model.Http
{
    using LanlaTra.AspNet.Framework;
    using NLog;
    using System;
    using System.Collections.Specialized;
    using System.Threading;
    using DalteNo.Logs;

    public partial class RequestWrapper
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(RequestWrapper));

        /// <summary>
        /// Null whenever the object given to the constructor is not a System.Web.HttpRequest;
        /// GetServerVariable checks it to choose its lookup.
        /// </summary>
        private readonly System.Web.HttpRequest _request;

        private readonly System.Web.HttpRequestBase _httpRequest;

        public Lazy<string> ClientIp
        {
            // Each get builds a new Lazy, so the cached value lasts only as long as the caller
            // keeps that instance; reading the property twice reads the server variable twice.
            get
            {
                return new Lazy<string>(() => GetServerVariable("HTTP_CLIENT_IP"));
            }
        }

        public Lazy<string> RemoteAddress
        {
            get
            {
                return new Lazy<string>(() => GetServerVariable("REMOTE_ADDR"));
            }
        }

        public Lazy<string> ServerProtocol
        {
            get
            {
                return new Lazy<string>(() => GetServerVariable("SERVER_PROTOCOL"));
            }
        }

        public Lazy<string> XForwardedFor
        {
            get
            {
                return new Lazy<string>(() => GetServerVariable("HTTP_X_FORWARDED_FOR"));
            }
        }

        public string HttpMethod => _httpRequest.HttpMethod;

        /// <summary>
        /// Port, Scheme, Query, Url and FullUrl are init-only and are set once in the constructor
        /// by whichever of its two paths runs.
        /// </summary>
        public int Port { get; init; }

        public string Scheme { get; init; }

        public string Query { get; init; }

        public string Url { get; init; }

        public string FullUrl { get; init; }

        public Lazy<string> PathInfo => new Lazy<string>(() => _httpRequest.Unvalidated.PathInfo);
        
        public int ContentLength { get; set; }

        /// <summary>
        /// Accessing HttpRequestBase.UserHostAddress.  This will throw an exception if it doesn't exist - we need to suppress it.
        /// </summary>
        public string UserHostAddress
        {
            get
            {
                try
                {
                    // Any exception here is logged at Debug and turned into null, so callers get
                    // null rather than an exception.
                    return _httpRequest.UserHostAddress;
                }
                catch (Exception e)
                {
                    Logger.Debug(e, "Failed to access HttpRequestBase.UserHostAddress.");
                    return null;
                }
                
            }
        }
        
        public Lazy<NameValueCollection> Headers
        {
            get
            {
                // ExecutionAndPublication lets only one thread run GetHeadersFromRequest for a
                // given Lazy and caches its result or exception; a fresh Lazy is still made on
                // every get.
                return new Lazy<NameValueCollection>(GetHeadersFromRequest, LazyThreadSafetyMode.ExecutionAndPublication);
            }
        }

        public Lazy<NameValueCollection> QueryString
        {
            get
            {
                return new Lazy<NameValueCollection>(GetQueryStringFromRequest, LazyThreadSafetyMode.ExecutionAndPublication);
            }
        }

        public string[] AcceptTypes => _httpRequest.AcceptTypes;

        public string ContentType => _httpRequest.ContentType;

        internal System.Web.HttpRequestBase HttpRequestBase => _httpRequest;

        public RequestWrapper(object request, System.Web.HttpRequestBase httpRequest)
        {
            _request = request as System.Web.HttpRequest;
            _httpRequest = httpRequest;

            Uri requestUri = null;
            try
            {
                // Unvalidated reads the Url without triggering request validation. Any of the
                // three caught exceptions leaves requestUri null and selects the server-variable
                // path.
                requestUri = _httpRequest.Unvalidated.Url;
            }
            catch (NullReferenceException e)
            {
                Logger.Debug(() => $"NullReferenceException (from the Framework) when accessing System.Web.HttpRequest.Url. " +
                    $"Falling back to ServerVariable values. Exception: {e}");
            }
            catch (UriFormatException e)
            {
                Logger.Debug(() =>
                    $"UriFormatException when accessing System.Web.HttpRequest.Url. Falling back to ServerVariable values. Exception: {e}");
            }
            catch (System.Web.HttpException e)
            {
                Logger.Debug(() =>
                    $"HttpException (from the Framework) when accessing System.Web.HttpRequest.Url. " +
                    $"Falling back to ServerVariable values. Exception: {e}");
            }

            if (requestUri != null)
            {
                // Uri.Port gives the scheme's default port when the URL names none.
                Port = requestUri.Port;
                Scheme = requestUri.Scheme;

                // Although the query can't be null, AspNet will pass the query with an '?' at the front (eg: "?city=boston")
                Query = string.IsNullOrEmpty(requestUri.Query) || !requestUri.Query.StartsWith("?", StringComparison.Ordinal)
                    ? requestUri.Query
                    : requestUri.Query.Substring(1);

                // AbsolutePath leaves out the query, while AbsoluteUri keeps it.
                Url = requestUri.AbsolutePath;
                FullUrl = requestUri.AbsoluteUri;
            }
            else
            {
                // The comparison is exact and case-sensitive, so only the value "ON" marks the
                // request as HTTPS.
                var isHttps = GetServerVariable("HTTPS") == "ON";
                Scheme = isHttps ? "https" : "http";

                if (int.TryParse(GetServerVariable("SERVER_PORT"), out var port))
                {
                    Port = port;
                }
                else
                {
                    // An absent or non-numeric SERVER_PORT falls back to the scheme default: 443
                    // for HTTPS, 80 otherwise.
                    Port = isHttps ? 443 : 80;
                }

                Query = GetServerVariable("QUERY_STRING");
                Url = GetServerVariable("PATH_INFO");
                // Rebuilt as scheme, "://", HTTP_HOST and PATH_INFO, with "?" and the query
                // appended only when QUERY_STRING is non-empty. Unlike the Uri path, QUERY_STRING
                // is used exactly as returned.
                FullUrl = Scheme + "://" + GetServerVariable("HTTP_HOST") + Url +
                    (string.IsNullOrEmpty(Query) ? string.Empty : $"?{Query}");
            }

            // ContentLength might be unparseable
            int? contentLength = null;

            try
            {
                // Only a NullReferenceException is caught here; it leaves contentLength null so
                // the CONTENT_LENGTH server variable is tried instead.
                contentLength = _httpRequest.ContentLength;
            }
            catch (NullReferenceException e)
            {
                Logger.Debug(() => "NullReferenceException (from the Framework)" +
                    $" when accessing System.Web.HttpRequest.ContentLength. Falling back to ServerVariable values. Exception: {e}");
            }

            if (contentLength.HasValue)
            {
                ContentLength = contentLength.Value;
            }
            else
            {
                var serverVariableContentLength = GetServerVariable("CONTENT_LENGTH");
                // If CONTENT_LENGTH does not parse either, ContentLength keeps its default of 0.
                if (int.TryParse(serverVariableContentLength, out var parsedContentLength))
                {
                    ContentLength = parsedContentLength;
                }
            }
        }
        
        /// <summary>
        /// Gets the server variable.  If the provided HTTP request is of type System.Web.HttpRequest, this will
        /// leverage the "Telrario Safe version of of the method, which provides support for HttpListener event propagation.
        /// </summary>
        /// <param name="serverVariableName">Name of the server variable.</param>
        /// <returns>System.String.</returns>
        private string GetServerVariable(string serverVariableName)
        {
            if (_request != null)
            {
                return _request.GetTelrarioSafeServerVariable(serverVariableName);
            }

            // A null ServerVariables collection and a missing variable both come back as an empty
            // string, so this branch never returns null.
            return _httpRequest.ServerVariables?[serverVariableName] ?? string.Empty;
        }
    }
}
