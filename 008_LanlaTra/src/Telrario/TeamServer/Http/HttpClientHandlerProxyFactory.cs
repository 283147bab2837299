/*
 * Turns proxy settings from configuration into a WebProxy for the HTTP client handler. TryCreate
 * reads the enable flag, URL, auth type, user and password, then normalizes the URL through
 * SanitizeProxyAddress, which forces an "http" scheme and yields null for anything unusable. When
 * an auth type other than empty or "None" is set, credentials go into a CredentialCache keyed by
 * the proxy address and that auth type. A disabled proxy or an unusable URL gives false with a
 * null proxy.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Utilities;

namespace Telrario.TeamServer.Http
{
    /// <summary>
    /// Factory class for creating HttpClientHandler proxies from
    /// a configuration.
    /// </summary>
    public class HttpClientHandlerProxyFactory : IHttpClientHandlerProxyFactory
    {
        private const string ProxyValidStart = "http://";
        private const string ProxyProtocolMarker = "://";
        private const string ProxyScheme = "http";
        private const string ProxyAuthNone = "None";

        private static readonly Regex ProtocolPattern = new Regex(".+(?=" + ProxyProtocolMarker + ")", RegexOptions.Compiled);

        private readonly IConfiguration _config;

        /// <summary>
        /// Create a new instance of the <see cref="HttpClientHandlerProxyFactory"/>
        /// class with the supplied <see cref="IConfiguration"/> as a constructor
        /// argument.
        /// </summary>
        /// <param name="config">The configuration.</param>
        public HttpClientHandlerProxyFactory(IConfiguration config)
        {
            _config = config;
        }

        /// <inheritdoc />
        public bool TryCreate(out WebProxy webProxy)
        {
            if (!_config.GetBoolValue("api.proxy.enable"))
            {
                webProxy = null;
                return false;
            }

            var proxyAddress = _config.GetStringValue("api.proxy.url");
            var proxyAuth = _config.GetStringValue("api.proxy.auth_type");
            var user = _config.GetStringValue("api.proxy.user");
            var pass = _config.GetStringValue("api.proxy.pass");
            // Sanitizing runs before the log line, so the log shows the normalized URI, or an
            // empty value when the URL was rejected.
            var proxyUri = SanitizeProxyAddress(proxyAddress);

            Logging.LogInfo(() => $"Proxy is enabled. Initializing proxy configuration for '{proxyUri}' ({proxyAuth}).");

            if (proxyUri == null)
            {
                Logging.LogError("Proxy URL is NOT valid. Disabling proxy.");
                webProxy = null;
                return false;
            }

            webProxy = new WebProxy()
            {
                Address = proxyUri
            };

            // The auth type string is used as the authentication scheme key in the cache, and
            // "none" in any letter case counts as no authentication.
            if (!(string.IsNullOrEmpty(proxyAuth) || string.Equals(proxyAuth, ProxyAuthNone, StringComparison.OrdinalIgnoreCase)))
            {
                var credential = GetCredentials(user, pass);
                var credentialCache = new CredentialCache()
                {
                    { webProxy.Address, proxyAuth, credential }
                };
                webProxy.Credentials = credentialCache;
            }

            Logging.LogInfo(() => $"Proxy configuration was successful.");
            return true;
        }

        /// <summary>
        /// Sanitize the proxy address from an expectation of a leading HTTP protocol.
        /// </summary>
        /// <param name="proxyAddress">The proxy address.</param>
        /// <returns>A <see cref="Uri"/> or <code>null</code>.</returns>
        public static Uri SanitizeProxyAddress(string proxyAddress)
        {
            if (string.IsNullOrEmpty(proxyAddress))
            {
                return null;
            }

            const string proxyWithoutProtocol = ProxyProtocolMarker;
            if (proxyAddress.StartsWith(proxyWithoutProtocol))
            {
                Logging.LogDebug(() => "Prepending supplied proxy address with HTTP protocol.");
                proxyAddress = ProxyScheme + proxyAddress;
            }
            else if (proxyAddress.Contains(proxyWithoutProtocol) &&
                     !proxyAddress.StartsWith(ProxyValidStart))
            {
                // Address contains a protocol, but it has not been specified correctly.
                Logging.LogError("Invalid proxy address. The .NET Framework only supports HTTP proxy instances.");
                proxyAddress = ProtocolPattern.Replace(proxyAddress, ProxyScheme);
            }
            else if (!proxyAddress.StartsWith(ProxyValidStart, StringComparison.OrdinalIgnoreCase))
            {
                Logging.LogDebug(() => $"Prepending supplied proxy address with HTTP protocol.");
                proxyAddress = ProxyValidStart + proxyAddress;
            }

            if (Uri.TryCreate(proxyAddress, UriKind.Absolute, out Uri proxyUri))
            {
                // Uri stores the scheme in lowercase, so this exact comparison accepts any casing
                // that survived the rewrites and rejects every other scheme.
                if (proxyUri.Scheme == ProxyScheme)
                {
                    Logging.LogInfo(() => $"Using proxy address from configuration: {proxyUri}");
                    return proxyUri;
                }

                Logging.LogError("Invalid proxy address. The .NET Framework only supports HTTP proxy instances - {0}", proxyAddress);
                return null;
            }

            Logging.LogError("Invalid proxy address - {0}", proxyAddress);
            return null;
        }

        private static NetworkCredential GetCredentials(string userName, string password)
        {
            // Without a user name no credential is built, and null is returned.
            if (string.IsNullOrEmpty(userName))
            {
                return null;
            }

            // A user name may carry a domain before a backslash. "DOMAIN\name" splits into two
            // parts, which become the domain and the user.
            var encodedUserName = StringSplitUtil.Split(userName, StringSplitUtil.BackslashSeparator);

            switch (encodedUserName.Length)
            {
                case 1:
                    return new NetworkCredential(encodedUserName[0], password);
                case 2:
                    return new NetworkCredential(encodedUserName[1], password, encodedUserName[0]);
                // Three or more parts, for example from two backslashes, cannot be mapped to a
                // credential, so the name is logged and null is returned.
                default:
                    Logging.LogError("Proxy user is invalid. Got '" + userName + "'.");
                    break;
            }

            return null;
        }
    }
}
