namespace LanlaTra.AspNet.Model.Http
{
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System;
    using DalteNo.Logs;
    using LanlaTra.Model.Http;
    using LanlaTra.Product.Protect.Rules;
    using NLog;

    /// <summary>
    /// <para>
    /// The <see cref="RequestDataFactory"/> creates a new <see cref="RequestData"/> instance from AspNet <see cref="System.Web.HttpRequest"/>.
    /// </para>
    /// <para>
    /// Like the <see cref="RequestData"/> is immutable, the factory acts in a similar manner. This creates a deep copy of the data
    /// thereby ensuring the original request data is untouched by Telrario.
    /// </para>
    /// </summary>
    public class RequestDataFactory : IRequestDataFactory
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(RequestDataFactory));

        private static readonly char[] XForwardedHeaderSeparator = { ',' };

        private readonly IProtectContextFactory _protectContextFactory;
        public RequestDataFactory(IProtectContextFactory protectContextFactory)
        {
            _protectContextFactory = protectContextFactory;
        }

        public RequestData Create(RequestWrapper request)
        {
            var httpMethod = request.HttpMethod;
            var port = request.Port;
            var scheme = request.Scheme;
            var queryString = GetQueryString(request.Query);
            var url = request.Url;
            // Forces the lazy SERVER_PROTOCOL lookup right here, so a missing protocol only
            // affects how the version parses.
            var version = RequestDataExtensions.GetVersionFromServerProtocol(request.ServerProtocol.Value);

            // Since the RequestData is immutable, no need to pass copies of Headers and Parameters.
            var parameters = new ConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // Header lookups that fail are logged and skipped, so the returned set may be partial
            // but this step never throws.
            var headers = CreateHeaders(request);
            var requestData = new RequestData(httpMethod, port, scheme, version, url, queryString, parameters, headers);

            // process querystring params to avoid IndexOutOfRange exceptions
            AddQueryStringParameters(requestData, request);

            return requestData;
        }

        /// <summary>
        /// Removes at most one leading '?'. For example "?a=1?b" becomes "a=1?b", and a '?' inside
        /// a value is kept. Null and strings without the prefix come back unchanged.
        /// </summary>
        private static string GetQueryString(string query)
        {
            // In .netcore it returns the query with an extra '?' at the beginning of the 
            // query string while its not true for .net framework.
            // For multiple query parameters, the value of the parameter can contain a '?'.
            // For ex: http://localhost:83/test-1.x-aspnet-mvc_psql?firstInput=bar&something=foo?xsd
            // Checks if the startsWith is needed only once, since further characters are always after a '&'
            if (query == null || 
                !query.StartsWith("?", StringComparison.Ordinal))
            {
                return query;
            }

            return query.Remove(startIndex: 0, 1);
        }
        
        private static ConcurrentDictionary<string, List<string>> CreateHeaders(RequestWrapper httpRequest)
        {
            var headers = new ConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            var httpHeaders = httpRequest.Headers.Value;

            if (httpHeaders == null)
            {
                return headers;
            }

            foreach (var key in httpHeaders.AllKeys)
            {
                try
                {
                    if (httpHeaders.GetValues(key) is { } headerValues)
                    {
                        // Header names compare without regard to case, so a name that repeats with
                        // other casing keeps only the values of the first one seen.
                        headers.GetOrAdd(key, _ => new List<string>(headerValues));
                    }
                }
                catch (NullReferenceException e)
                {
                    Logger.Warn($"NullReferenceException thrown (likely within ASPNET code) while populating headers. Request headers may be incomplete. Error:{e}");
                }
                catch (ArgumentException e)
                {
                    Logger.Warn($"ArgumentException thrown (likely within ASPNET code) while populating headers. Request headers may be incomplete. Error:{e}");
                }
            }

            return headers;
        }

        /// <summary>
        /// Address order is REMOTE_ADDR, then HTTP_CLIENT_IP, then UserHostAddress. X-Forwarded-For
        /// is split on commas with empty entries removed, and is null when the header is absent.
        /// </summary>
        public IProtectContext CreateProtectContext(RequestWrapper httpRequest)
        {
            var remoteIp = httpRequest.RemoteAddress.Value;
            var clientIp = httpRequest.ClientIp.Value;
            if (string.IsNullOrEmpty(remoteIp))
            {
                if (string.IsNullOrEmpty(clientIp))
                {
                    remoteIp = httpRequest.UserHostAddress;
                }
                else
                {
                    remoteIp = clientIp;
                }
                // The IPv6 loopback is mapped only when REMOTE_ADDR was empty; a "::1" coming from
                // REMOTE_ADDR is passed through as is.
                if (remoteIp == "::1")
                {
                    // NOTE: replacing it with our known loopback address
                    remoteIp = "127.0.0.1";
                }
            }
            var proxyIps = httpRequest.XForwardedFor.Value?.Split(XForwardedHeaderSeparator, StringSplitOptions.RemoveEmptyEntries);
            return _protectContextFactory.Create(remoteIp, proxyIps);
        }

        /// <summary>
        /// Keys that are null or empty are skipped, as are empty values. Each remaining value is
        /// added on its own, so "a=1&amp;a=2" adds two entries under "a".
        /// </summary>
        private void AddQueryStringParameters(RequestData requestData, RequestWrapper httpRequest)
        {
            var queryString = httpRequest.QueryString.Value;

            if (queryString == null)
            {
                return;
            }

            foreach (var key in queryString.AllKeys)
            {
                // NOTE: skip any null keys -- which can happen with the request contains a naked "?" in the string
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }
                // check for NRE, thrown by ASPNET code in some cases
                string[] values;
                try
                {
                    values = queryString.GetValues(key);
                }
                catch (NullReferenceException e)
                {
                    Logger.Warn($"NullReferenceException thrown (likely within ASPNET code) while populating querystring parameters. Request querystring parameter list may be incomplete. Error:{e}");
                    continue;
                }

                if (values == null)
                {
                    continue;
                }

                foreach (var value in values)
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        continue;
                    }

                    requestData.AddParameters(key, value);
                }
            }
        }
    }
}
