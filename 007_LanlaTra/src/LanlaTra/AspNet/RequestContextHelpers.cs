/*
 * Builds the per-request RequestData snapshot from a System.Web HttpRequest. It captures method,
 * port, scheme, protocol version, path, query text, a case-insensitive copy of the headers and a
 * new RequestActivity. When setProtectContext is true, it first resolves the client addresses into
 * a ProtectContext; otherwise that argument is null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Web;
using LanlaTra.Model.Http;
using LanlaTra.Protect.Rules;

namespace LanlaTra.AspNet
{
	public class RequestContextHelpers
	{
		
		public static RequestData CreateFromHttpRequest(
			HttpRequest httpRequest,
			bool setProtectContext)
		{
			ProtectContext protectContext = null;

			if (setProtectContext)
			{
				protectContext = CreateFromHttpRequestProtect(httpRequest);
			}

			var httpMethod = httpRequest.HttpMethod;
			var serverPort = httpRequest.Url.Port;
			var serverScheme = httpRequest.Url.Scheme;
			var httpProtocolName = RequestDataExtensions.GetVersionFromServerProtocol(
				ServerVariableReader.Read(httpRequest, "SERVER_PROTOCOL"));
			var queryString = httpRequest.Url.Query;
			// Url.Query carries the leading "?", so "?a=1&b=2" becomes "a=1&b=2"; an empty query
			// stays empty.
			if (queryString.StartsWith("?", StringComparison.Ordinal))
			{
				queryString = queryString.Remove(0, 1);
			}
			var requestUri = httpRequest.Url.AbsolutePath;

			// Query parameters start empty here. Both dictionaries ignore key case, so "Accept"
			// and "accept" share one entry.
			var queryParameters = new ConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
			var headers = new ConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

			var headerKeyList = httpRequest.Headers.AllKeys;
			for (int headerIdx = 0; headerIdx < headerKeyList.Length; headerIdx++)
			{
				var key = headerKeyList[headerIdx];
				var values = httpRequest.Headers.GetValues(key);
				// Headers whose GetValues returns null are not stored at all.
				if (values != null)
				{
					headers.GetOrAdd(key, _ => new List<string>(values));
				}
			}

			var metadata = new ConcurrentDictionary<string, object>();

			var activity = RequestActivity.CreateActivity(httpMethod, requestUri);

			var requestData = new RequestData(
				httpMethod,
				serverPort,
				serverScheme,
				httpProtocolName,
				requestUri,
				queryString,
				queryParameters,
				headers,
				metadata,
				activity,
				protectContext);
			// Set after construction because it inspects the headers already held by requestData.
			requestData.HasFormContentType = requestData.DoesHeaderHaveFormContentType();

			return requestData;
		}
		
		private static ProtectContext CreateFromHttpRequestProtect(HttpRequest httpRequest)
		{
			var remoteAddress = ServerVariableReader.Read(httpRequest, "REMOTE_ADDR");
			string localAddress = string.IsNullOrEmpty(remoteAddress)
				? ServerVariableReader.Read(httpRequest, "HTTP_CLIENT_IP")
				: remoteAddress;

			if (string.IsNullOrEmpty(localAddress))
			{
				localAddress = httpRequest.UserHostAddress;
			}

			if (localAddress == "::1")
			{
				localAddress = "127.0.0.1";
			}

			string remoteHost = ServerVariableReader.Read(httpRequest, "HTTP_X_FORWARDED_FOR");
			// Only the text before the first comma of X-Forwarded-For is kept, so a two-entry list
			// keeps just its first entry. If that text does not parse as an IP address, remoteIp
			// falls back to the local address.
			if (remoteHost.Contains(","))
			{
				remoteHost = remoteHost.Substring(0, remoteHost.IndexOf(",", StringComparison.Ordinal));
			}

			var remoteIp = IPAddress.TryParse(remoteHost, out _) ? remoteHost : localAddress;

			return new ProtectContext(localAddress, remoteHost, remoteIp);
		}
	}
}
