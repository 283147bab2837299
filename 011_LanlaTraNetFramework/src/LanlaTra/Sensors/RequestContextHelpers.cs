using System.Collections.Generic;
using System.Net;
using System.Web;
using LanlaTraNetFramework.Utilities;
using DalteNo;
using LanlaTra.Model;
using LanlaTra.Plugins.Rasp.Rules;

namespace LanlaTra.Sensors
{
    /// <summary>
    /// Helpers for building a request context from an HTTP request.
    /// </summary>
    internal class RequestContextHelpers
    {
        /// <summary>
        /// not a full population of requestcontext, just up to verb and protocol information
        /// and headers and formbody if applicable
        /// </summary>
        public static RequestContext CreateFromHttpRequest(HttpRequest httpRequest, bool setDefendContext, DalteNo.IDataStructureFactory dsFactory)
        {
            // The defend context holds client address details and is built only when the caller
            // asks for it.
            RaspContext raspContext = null;
            if (setDefendContext)
            {
                raspContext = SetDefendContext(httpRequest);
            }
            
            // HttpRequest Properties
            string verb = httpRequest.HttpMethod;
            int port = httpRequest.Url.Port;
            string scheme = httpRequest.Url.Scheme;
            string protocolVersion = RequestContextExtensions.GetVersionFromServerProtocol(httpRequest.GetTelrarioSafeServerVariable("SERVER_PROTOCOL"));
            string queryString = httpRequest.Url.Query;

            // Remove the leading question mark
            if (queryString.StartsWith("?", System.StringComparison.Ordinal))
            {
                // For example, "?a=1&b=2" becomes "a=1&b=2". An empty query stays empty.
                queryString = queryString.Remove(0, 1);
            }

            string path = httpRequest.Url.AbsolutePath;

            // Crete copy of http request collections in thread-safe objects
            var queryStringCollection = dsFactory.BuildConcurrentDictionary<string, List<string>>(System.StringComparer.OrdinalIgnoreCase); 
            // Query and header keys are matched case-insensitively. The query collection starts
            // empty and is filled elsewhere.
            var headersCollection = dsFactory.BuildConcurrentDictionary<string, List<string>>(System.StringComparer.OrdinalIgnoreCase); 

            foreach (string headerName in httpRequest.Headers.AllKeys)
            {
                string[] headerValues = httpRequest.Headers.GetValues(headerName);
                if (headerValues != null)
                {
                    // A header repeated in AllKeys keeps its first entry. Headers whose values are
                    // null are skipped.
                    headersCollection.GetOrAdd(headerName, key => new List<string>(headerValues));
                }
            }
            
            // Create new RequestActivity with the context of this request
            var activity = RequestActivity.CreateActivity(verb, path, dsFactory);

            // Create new RequestContext
            var context = new RequestContext(verb, port, scheme, protocolVersion, path, queryString, queryStringCollection, headersCollection,
                dsFactory.BuildConcurrentDictionary<string, object>(), activity, raspContext);

            // Depends on headersCollection having been filled above.
            context.HasFormContentType = context.DoesHeaderHaveFormContentType();

            return context;
        }

        private static RaspContext SetDefendContext(HttpRequest httpRequest)
        {
            // The client address is taken in this order: REMOTE_ADDR, then HTTP_CLIENT_IP, then
            // UserHostAddress.
            var remoteAddr = httpRequest.GetTelrarioSafeServerVariable("REMOTE_ADDR");
            if (string.IsNullOrEmpty(remoteAddr))
            {
                remoteAddr = httpRequest.GetTelrarioSafeServerVariable("HTTP_CLIENT_IP");
            }

            if (string.IsNullOrEmpty(remoteAddr))
            {
                remoteAddr = httpRequest.UserHostAddress;
            }

            // Attacks are coming from localhost when testing on ::1
            if (remoteAddr == "::1")
            {
                // The IPv6 loopback is normalized so local requests report 127.0.0.1.
                remoteAddr = "127.0.0.1";
            }

            string forwardedFor = httpRequest.GetTelrarioSafeServerVariable("HTTP_X_FORWARDED_FOR");
            if (forwardedFor.Contains(","))
            {
                // CLient, proxy1, proxy2, ...
                forwardedFor = forwardedFor.Substring(0, forwardedFor.IndexOf(",", System.StringComparison.Ordinal));
            }

            string userAgent;
            // A forwarded value is used only when it parses as an IP address. Otherwise the remote
            // address is used.
            if (IPAddress.TryParse(forwardedFor, out _))
            {
                // Actual client IP
                userAgent = forwardedFor;
            }
            else
            {
                // It was blank or the value is from a dumb proxy
                userAgent = remoteAddr;
            }

            var raspContext = new RaspContext(remoteAddr, forwardedFor, userAgent);
            return raspContext;
        }
    }
}
