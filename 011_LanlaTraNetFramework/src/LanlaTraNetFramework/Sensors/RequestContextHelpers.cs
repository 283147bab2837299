/*
 * Builds a RequestContext from a System.Web HttpRequest by copying its method, port, scheme,
 * protocol version, path, query string and headers. The parameter and context dictionaries are
 * created empty for later filling. When asked, it also derives the client address into a
 * ProtectContext, preferring the first X-Forwarded-For entry when that parses as an IP address.
 */
using System;
using System.Collections.Generic;
using System.Net;
using DalteNo;
using LanlaTra.Protect.Rules;
using LanlaTra.Protect.Rules.Csrf;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;
using LanlaTraNetFramework.Sensors.Utilities;

namespace LanlaTraNetFramework.Sensors {
    /// <summary>
    /// A set of shared helpers for building a request context
    /// </summary>
    internal class RequestContextHelpers {
        /// <summary>
        /// Create a Request Ccontext from an HTTP Request
        /// </summary>
        /// <param name="setProtectContext">Sets the client ip information if true, should be false inside modules</param>
        public static RequestContext CreateFromHttpRequest(System.Web.HttpRequest httpRequest, bool setProtectContext, IDataStructureFactory dsFactory, ICsrfRequestHandler csrfRequestHandler) {
            ProtectContext protectContext = null;
            // With setProtectContext false, protectContext stays null and no client-address server
            // variables are read.
            if (setProtectContext) {
                protectContext = SetProtectContext(httpRequest);
            }

            CsrfContext csrfContext = null;
            // A CsrfContext exists only when a handler is supplied; otherwise the request context
            // gets null.
            if (csrfRequestHandler != null) {
                csrfContext = new CsrfContext { CsrfRequestHandler = csrfRequestHandler };
            }

            string method = httpRequest.HttpMethod;

            int port = httpRequest.Url.Port;

            string scheme = httpRequest.Url.Scheme;

            // From the RFC: HTTP-Version = "HTTP" "/" 1*DIGIT "." 1*DIGIT
            // Sample Data from Server Protocol: HTTP/1.1
            var protocol = LanlaTra.Sensors.RequestContextExtensions.GetVersionFromServerProtocol(httpRequest.GetTelrarioSafeServerVariable("SERVER_PROTOCOL"));

            // Url.Query keeps its leading '?', so "?a=1&b=2" becomes "a=1&b=2"; an empty query
            // stays empty.
            string queryString = httpRequest.Url.Query;
            if (queryString.StartsWith("?", StringComparison.Ordinal)) {
                queryString = queryString.Remove(0, 1);
            }

            string uri = httpRequest.Url.AbsolutePath;

            // Keys compare case-insensitively, so "Content-Type" and "content-type" reach the same
            // entry. The parameters dictionary is not filled here.
            IConcurrentDictionary<string, List<string>> parameters = dsFactory.BuildConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            IConcurrentDictionary<string, List<string>> headers = dsFactory.BuildConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            foreach (string headerName in httpRequest.Headers.AllKeys) {
                var headerValues = httpRequest.Headers.GetValues(headerName);
                // Headers for which GetValues returns null are skipped rather than stored.
                if (headerValues != null) {
                    headers.GetOrAdd(headerName, key => new List<string>(headerValues));
                }
            }

            IConcurrentDictionary<string, object> context = dsFactory.BuildConcurrentDictionary<string, object>();

            RequestActivity requestActivity = RequestActivity.CreateActivity(method, uri, dsFactory);

            RequestContext requestContext = new RequestContext(
                method,
                port,
                scheme,
                protocol,
                uri,
                queryString,
                parameters,
                headers,
                context,
                requestActivity,
                protectContext,
                csrfContext);
            requestContext.HasFormContentType = requestContext.DoesHeaderHaveFormContentType();
            return requestContext;
        }

        private static ProtectContext SetProtectContext(System.Web.HttpRequest httpRequest) {
            // The fallback order is REMOTE_ADDR, then HTTP_CLIENT_IP, then UserHostAddress.
            // GetTelrarioSafeServerVariable turns a missing variable into an empty string, which
            // the IsNullOrEmpty checks catch.
            var ip = httpRequest.GetTelrarioSafeServerVariable("REMOTE_ADDR");
            if (string.IsNullOrEmpty(ip)) {
                // Some servers will have a (load) balancer, which causes it's IP to be used as the REMOTE_ADDR
                // The HTTP_CLIENT_IP is also available and is quote unquote "More reliable"
                ip = httpRequest.GetTelrarioSafeServerVariable("HTTP_CLIENT_IP");
            }
            if (string.IsNullOrEmpty(ip)) {
                ip = httpRequest.UserHostAddress;
            }

            if (ip == "::1") {
                ip = "127.0.0.1";
            }

            var forwardedFor = httpRequest.GetTelrarioSafeServerVariable("HTTP_X_FORWARDED_FOR");
            if (forwardedFor.Contains(",")) {
                forwardedFor = forwardedFor.Substring(0, forwardedFor.IndexOf(",", StringComparison.Ordinal));
            }

            string resultantIp;

            // An absent or non-address value such as "" or "unknown" fails TryParse, so the
            // resultant IP falls back to the direct address.
            if (IPAddress.TryParse(forwardedFor, out _)) {
                resultantIp = forwardedFor;
            } else {
                resultantIp = ip;
            }

            // The direct address and the trimmed forwarded value are both kept alongside the
            // chosen one.
            return new ProtectContext(ip, forwardedFor, resultantIp);
        }
    }
}
