/*
 * Copies a System.Web request into the agent's RequestContext: method, port, scheme, protocol
 * version, path, query string and headers, plus an empty case-insensitive post-parameter map and
 * an empty item map. A ProtectContext holding client addresses is built only when
 * collectRequestContent is true, and a CsrfContext only when a handler is given; otherwise both
 * are passed as null. HasFormContentType is computed after construction because it reads the
 * context's own headers.
 */
using DalteNo;
using LanlaTra.Protect.Rules;
using LanlaTra.Protect.Rules.Csrf;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;
using LanlaTraNetFramework.Sensors.Utilities;
using System;
using System.Collections.Generic;
using System.Net;
using System.Web;

namespace LanlaTraNetFramework.Sensors
{
	/// <summary>
	/// A class that creates a RequestContext from an HttpRequest
	/// </summary>
	internal class RequestContextBuilder
	{
		public static RequestContext BuildRequestContext(HttpRequest request, bool collectRequestContent, IDataStructureFactory factory, ICsrfRequestHandler csrfRequestHandler)
		{
			ProtectContext protectContext = null;
			if (collectRequestContent)
			{
				protectContext = MakeProtectContext(request);
			}

			CsrfContext csrfContext = null;
			if (csrfRequestHandler != null)
			{
				csrfContext = new CsrfContext { CsrfRequestHandler = csrfRequestHandler };
			}

			var method = request.HttpMethod;
			var port = request.Url.Port;
			var scheme = request.Url.Scheme;
			var version = HttpRequestExtensions.GetSafeServerVariable(request, "SERVER_PROTOCOL").GetVersionFromServerProtocol();
			var queryString = request.Url.Query;
			// Url.Query keeps its leading "?", so "?a=1" becomes "a=1"; an empty query stays
			// empty.
			if (queryString.StartsWith("?", StringComparison.Ordinal))
			{
				queryString = queryString.Remove(0, 1);
			}
			var filePath = request.Url.AbsolutePath;
			var postParameters = factory.BuildConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
			var headers = factory.BuildConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

			foreach (var key in request.Headers.AllKeys)
			{
				var currentHeaders = request.Headers.GetValues(key);

				if (currentHeaders != null)
				{
					// GetValues returns every value of a header, so a header sent twice becomes a
					// two-item list.
					headers.GetOrAdd(key, _ => new List<string>(currentHeaders));
				}
			}

			var items = factory.BuildConcurrentDictionary<string, object>();

			var requestContext = new RequestContext(
				 method,
				 port,
				 scheme,
				 version,
				 filePath,
				 queryString,
				 postParameters,
				 headers,
				 items,
				 RequestActivity.CreateActivity(method, filePath, factory),
				 protectContext,
				 csrfContext
				 );

			requestContext.HasFormContentType = requestContext.DoesHeaderHaveFormContentType();
			return requestContext;
		}

		/// <summary>
		/// Constructs a <see cref="ProtectContext"/> from an HttpRequest
		/// </summary>
		/// <param name="request">The request from which context data is drawn</param>
		private static ProtectContext MakeProtectContext(HttpRequest request)
		{
			var remoteIp = HttpRequestExtensions.GetSafeServerVariable(request, "REMOTE_ADDR");
			// Client address fallback order is REMOTE_ADDR, then HTTP_CLIENT_IP, then
			// UserHostAddress. The IPv6 loopback "::1" is then mapped to 127.0.0.1.
			if (string.IsNullOrEmpty(remoteIp))
			{
				remoteIp = HttpRequestExtensions.GetSafeServerVariable(request, "HTTP_CLIENT_IP");
			}

			if (string.IsNullOrEmpty(remoteIp))
			{
				remoteIp = request.UserHostAddress;
			}

			if (remoteIp == "::1")
			{
				remoteIp = "127.0.0.1";
			}

			var ipAddrString = HttpRequestExtensions.GetSafeServerVariable(request, "HTTP_X_FORWARDED_FOR");
			if (ipAddrString.Contains(","))
			{
				ipAddrString = ipAddrString.Substring(0, ipAddrString.IndexOf(",", StringComparison.Ordinal));
			}

			// The forwarded address is used when it parses as an IP address; otherwise the remote
			// address is used.
			var usedIp = IPAddress.TryParse(ipAddrString, out _) ? ipAddrString : remoteIp;
			return new ProtectContext(remoteIp, ipAddrString, usedIp);
		}
	}
}
