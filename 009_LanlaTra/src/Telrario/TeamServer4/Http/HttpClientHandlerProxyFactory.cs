/*
 * Builds a WebProxy for HTTP client handlers from configuration. TryCreate reads the enable flag,
 * URL, auth type and credentials, then normalizes the URL through SanitizeProxyAddress. It
 * attaches a CredentialCache only when an auth type other than "None" is given. A URL that cannot
 * become an absolute http URI makes TryCreate return false.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;

using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Utilities;
using Telrario.Configuration;

namespace Telrario.TeamServer4.Http
{
	public class HttpClientHandlerProxyFactory : IHttpClientHandlerProxyFactory
	{
		private const string httpPrefix = "http://";
		private const string protocolDelimeter = "://";
		private const string HttpProtocol = "http";
		private const string None = "None";
		private static readonly Regex ProtocolDeclarationSwapRegex = new Regex(".+(?=://)", RegexOptions.Compiled);
		private readonly IConfiguration configuration;

		public HttpClientHandlerProxyFactory(IConfiguration config)
		{
			configuration = config;
		}

		public bool TryCreate(out WebProxy webProxy)
		{
			webProxy = null;

			#region Configuration Validation

			// is proxy enabled?
			var enable = configuration.GetBoolValue("api.proxy.enable");
			if (!enable)
			{
				return false;
			}

			// get proxy address
			var proxyAddress = configuration.GetStringValue("api.proxy.url");
			var authType = configuration.GetStringValue("api.proxy.auth_type");
			var user = configuration.GetStringValue("api.proxy.user");
			var pass = configuration.GetStringValue("api.proxy.pass");

			var proxyUri = SanitizeProxyAddress(proxyAddress);

			// This is logged before the null check, so an invalid URL shows up here with an empty
			// address.
			Logging.LogWarning(() => $"Proxy is enabled. Initializing proxy configuration for '{proxyUri}' ({authType}).");

			if (proxyUri == null)
			{
				Logging.LogError(() => "Proxy URL is NOT valid. Disabling proxy.");
				return false;
			}

			#endregion Configuration Validation

			webProxy = new WebProxy
			{
				Address = proxyUri
			};

			// A missing auth type, or "None" in any letter case, leaves the proxy without
			// credentials.
			if (string.IsNullOrEmpty(authType) || string.Equals(authType, None, StringComparison.OrdinalIgnoreCase))
			{
				Logging.LogInfo(() => "Proxy configuration was successful.");
				return true;
			}

			// The auth type is the scheme name registered for the proxy address in the cache, e.g.
			// "Basic" or "NTLM".
			var credential = GetNetworkCredential(user, pass);
			var credentialCache = new CredentialCache
			{
				{ webProxy.Address, authType, credential }
			};

			webProxy.Credentials = credentialCache;

			Logging.LogInfo(() => "Proxy configuration was successful.");
			return true;
		}

		public static Uri SanitizeProxyAddress(string proxyAddress)
		{
			if (string.IsNullOrEmpty(proxyAddress))
			{
				return null;
			}

			if (proxyAddress.StartsWith(protocolDelimeter))
			{
				Logging.LogDebug(() => "Prepending supplied proxy address with HTTP protocol.");
				proxyAddress = HttpProtocol + proxyAddress;
			}
			else if (proxyAddress.Contains(protocolDelimeter) && !proxyAddress.StartsWith(httpPrefix))
			{
				Logging.LogError(() => "Invalid proxy address. The .NET Framework only supports HTTP proxy instances.");
				proxyAddress = ProtocolDeclarationSwapRegex.Replace(proxyAddress, HttpProtocol);
			}
			else if (!proxyAddress.StartsWith(httpPrefix, StringComparison.OrdinalIgnoreCase))
			{
				Logging.LogDebug(() => "Prepending supplied proxy address with HTTP protocol.");
				proxyAddress = httpPrefix + proxyAddress;
			}

			if (Uri.TryCreate(proxyAddress, UriKind.Absolute, out var uri) == false)
			{
				Logging.LogError("Invalid proxy address - {0}", proxyAddress);
				return null;
			}

			// Uri.Scheme is lowercase, so only a parsed http scheme passes; any other scheme is
			// logged and rejected.
			if (uri.Scheme == HttpProtocol)
			{
				Logging.LogInfo(() => $"Using proxy address from configuration: {uri}");
				return uri;
			}

			Logging.LogError("Invalid proxy address. The .NET Framework only supports HTTP proxy instances - {0}", proxyAddress);

			return null;
		}

		private static NetworkCredential GetNetworkCredential(string user, string pass)
		{
			if (string.IsNullOrEmpty(user))
			{
				return null;
			}

			// A user such as "DOMAIN\name" splits into domain and user name, while text without a
			// backslash is used as the user name alone.
			var split = StringSplitUtil.Split(user, StringSplitUtil.BackslashSeparator);

			switch (split.Length)
			{
				case 1:
					return new NetworkCredential(split[0], pass);

				case 2:
					return new NetworkCredential(split[1], pass, split[0]);
			}

			Logging.LogError(() => "Proxy user is invalid. Got '" + user + "'.");
			return null;
		}
	}
}
