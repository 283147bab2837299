/*
 * Builds the sensor-layer request context from a System.Web HttpRequest. GetRequestContext copies
 * the method, port, scheme, protocol version, path and query from the request and copies each
 * header into a case-insensitive dictionary. For requests that are not routes, it also resolves
 * client addresses through GetProtectContext. Server variables are read through
 * GetTelrarioSafeServerVariable, which gives "" instead of null, so the string calls on them need
 * no null checks.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Web;
using LanlaTra.Assess.Mvc.Model;
using LanlaTra.Protect.Rules;
using LanlaTra.Protect.Rules.Csrf;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;
using LanlaTraNetFramework.Sensors.Utilities;

namespace LanlaTraNetFramework.Sensors
{
    internal class RequestContext
    {
        public static LanlaTra.Sensors.RequestContext GetRequestContext(HttpRequest httpRequest, bool isRoute, ICsrfRequestHandler csrfRequestHandler)
        {
            ProtectContext protectContext = null;
            // Route requests get no protect context and pass null to the constructor.
            if (!isRoute)
                protectContext = GetProtectContext(httpRequest);

            var csrf = default(CsrfContext);
            if (csrfRequestHandler != null)
                csrf = new CsrfContext() { CsrfRequestHandler = csrfRequestHandler };

            var method = httpRequest.HttpMethod;
            var port = httpRequest.Url.Port;
            var scheme = httpRequest.Url.Scheme;
            var version = httpRequest.GetTelrarioSafeServerVariable("SERVER_PROTOCOL").GetVersionFromServerProtocol();
            var query = httpRequest.Url.Query;
            // Url.Query keeps its leading "?", so "?a=1&b=2" becomes "a=1&b=2". An empty query
            // stays empty.
            if (query.StartsWith("?", System.StringComparison.Ordinal))
                query = query.Remove(0, 1);
            var absolutePath = httpRequest.Url.AbsolutePath;
            // Parameters start empty here, and only headers are filled.
            var parameters = new ConcurrentDictionary<string, List<string>>(System.StringComparer.OrdinalIgnoreCase);
            var headers = new ConcurrentDictionary<string, List<string>>(System.StringComparer.OrdinalIgnoreCase);
            var requestContext = new ConcurrentDictionary<string, object>();
            var activity = RequestActivity.CreateActivity(method, absolutePath);
            foreach (var key in httpRequest.Headers.AllKeys)
            {
                var headerValues = httpRequest.Headers.GetValues(key);
                // GetValues can return null for a key, and such keys are skipped, not stored as
                // empty lists.
                if (headerValues == null)
                    continue;
                // Keys that differ only in case share one entry, and GetOrAdd keeps the first list
                // it sees.
                headers.GetOrAdd(key, (k) => new List<string>(headerValues));
            }
            var newRequest = new LanlaTra.Sensors.RequestContext(
                method,
                port,
                scheme,
                version,
                absolutePath,
                query,
                parameters,
                headers,
                requestContext,
                activity,
                protectContext,
                csrf);
            // Set after construction because the check reads the headers held by the new context.
            newRequest.HasFormContentType = newRequest.DoesHeaderHaveFormContentType();
            return newRequest;
        }

        private static ProtectContext GetProtectContext(HttpRequest httpRequest)
        {
            // The remote address is tried from REMOTE_ADDR, then HTTP_CLIENT_IP, then
            // UserHostAddress, and IPv6 loopback is mapped to its IPv4 form.
            var remoteAddress = httpRequest.GetTelrarioSafeServerVariable("REMOTE_ADDR");
            if (string.IsNullOrEmpty(remoteAddress))
                remoteAddress = httpRequest.GetTelrarioSafeServerVariable("HTTP_CLIENT_IP");
            if (string.IsNullOrEmpty(remoteAddress))
                remoteAddress = httpRequest.UserHostAddress;
            if (remoteAddress == "::1")
                remoteAddress = "127.0.0.1";

            var forwardedAddress = httpRequest.GetTelrarioSafeServerVariable("HTTP_X_FORWARDED_FOR");
            if (forwardedAddress.Contains(","))
                forwardedAddress = forwardedAddress.Substring(0, forwardedAddress.IndexOf(",", System.StringComparison.Ordinal));

            // The third value is the forwarded address when it parses as an IP, else the remote
            // address. A missing header gives "", which fails to parse and falls back.
            return new ProtectContext(remoteAddress, forwardedAddress, System.Net.IPAddress.TryParse(forwardedAddress, out var testAddress) ? forwardedAddress : remoteAddress);
        }
    }
}
