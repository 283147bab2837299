/*
 * Builds a RequestContext snapshot from an ASP.NET HttpRequest: method, port, scheme, protocol
 * version, path, the query string without its leading '?', and headers copied into
 * case-insensitive concurrent dictionaries from the supplied factory. When asked, it also builds a
 * RaspContext holding the client address, the first X-Forwarded-For entry and the effective IP
 * chosen between them. Each call creates fresh dictionaries and a new RequestActivity.
 */
using LanlaTraNetFramework.Utilities;
using LanlaTra.Model;
using LanlaTra.Plugins.Rasp.Rules;
using LanlaTra.Sensors;
using System;
using System.Collections.Generic;
using System.Net;
using System.Web;
using DalteNo;

namespace LanlaTra
{
    internal class RequestContextHelpers
    {
        /// <summary>
        /// When setDefendContext is false, the RequestContext receives a null RaspContext.
        /// </summary>
        public static RequestContext CreateFromHttpRequest(HttpRequest httpRequest, 
            bool setDefendContext, IDataStructureFactory dsFactory)
        {
            RaspContext defendContext = null;
            
            if (setDefendContext)
            {
                defendContext = SetDefendContext(httpRequest);
            }
            
            // Add base RequestContext data

            var method = httpRequest.HttpMethod;
            var port = httpRequest.Url.Port;
            var scheme = httpRequest.Url.Scheme;
            var protocol = httpRequest.GetTelrarioSafeServerVariable("SERVER_PROTOCOL").GetVersionFromServerProtocol();
            var queryString = httpRequest.Url.Query;
            // Url.Query includes the leading '?', so "?a=1" becomes "a=1", while an empty query
            // stays empty.
            if (queryString.StartsWith("?", StringComparison.Ordinal))
            {
                queryString = queryString.Remove(0, 1);
            }
            var uri = httpRequest.Url.AbsolutePath;

            // Both dictionaries compare keys ignoring case, so "Content-Type" and "content-type"
            // reach the same entry.
            DalteNo.IConcurrentDictionary<string, List<string>> parameters =
                dsFactory.BuildConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            DalteNo.IConcurrentDictionary<string, List<string>> headers =
                dsFactory.BuildConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                
            // add headers
            foreach (var headerName in httpRequest.Headers.AllKeys)
            {
                var headerValues = httpRequest.Headers.GetValues(headerName);
                if (headerValues != null)
                {
                    // GetOrAdd keeps any list already stored under a name, and a new list copies
                    // every value the header carries.
                    headers.GetOrAdd(headerName, key => new List<string>(headerValues));
                }
            }

            DalteNo.IConcurrentDictionary<string, object> userData = dsFactory.BuildConcurrentDictionary<string, object>();
            RequestActivity activity = RequestActivity.CreateActivity(method, uri, dsFactory);
            return new RequestContext(method, port, scheme, protocol,
                                      uri, queryString, parameters,
                                      headers, userData, activity, defendContext);
        }

        private static RaspContext SetDefendContext(HttpRequest httpRequest)
        {
            // Falls back from REMOTE_ADDR to HTTP_CLIENT_IP and then to UserHostAddress, moving on
            // only when the previous value is null or empty.
            var remoteAddr = httpRequest.GetTelrarioSafeServerVariable("REMOTE_ADDR");
            if (string.IsNullOrEmpty(remoteAddr))
            {
                remoteAddr = httpRequest.GetTelrarioSafeServerVariable("HTTP_CLIENT_IP");
            }
            if (string.IsNullOrEmpty(remoteAddr))
            {
                remoteAddr = httpRequest.UserHostAddress;
            }

            // The IPv6 loopback is rewritten to its IPv4 form so that both spellings yield the
            // same address.
            if (remoteAddr == "::1")
            {
                remoteAddr = "127.0.0.1";
            }

            var xForwardedFor = httpRequest.GetTelrarioSafeServerVariable("HTTP_X_FORWARDED_FOR");
            if (xForwardedFor.Contains(","))
            {
                xForwardedFor = xForwardedFor.Substring(0, xForwardedFor.IndexOf(",", StringComparison.Ordinal));
            }

            string effectiveIp;
            IPAddress parsedAddress;
            // The forwarded address is used only when it parses as an IP, so an empty or malformed
            // header falls back to remoteAddr.
            if (IPAddress.TryParse(xForwardedFor, out parsedAddress))
            {
                effectiveIp = xForwardedFor;
            }
            else
            {
                effectiveIp = remoteAddr;
            }

            return new RaspContext(remoteAddr, xForwardedFor, effectiveIp);
        }
    }
}
