/*
 * Builds an optional WebProxy for outgoing HTTP from configuration. TryCreate reads the enable
 * flag, URL, auth type and credentials. It normalizes the URL through SanitizeProxyAddress, which
 * either yields an http URI or rejects it. Credentials are attached only when an auth type other
 * than None is configured. GetCredentials accepts a plain user or a backslash-separated domain and
 * user, and a false result with a null proxy means no proxy is used.
 */
namespace Telrario.TeamServer.Http
{
    using DalteNo.Configurations;
    using DalteNo.Logs;
    using DalteNo.Utilities;
    using System;
    using System.Net;
    using System.Text.RegularExpressions;

    public class HttpClientHandlerProxyFactory : IHttpClientHandlerProxyFactory
    {
        /// <summary>
        /// Dot net proxy only support "http".
        /// </summary>
        private const string ProxyValidStart = "http://";

        /// <summary>
        /// Used to tell whether the configured address already carries some scheme.
        /// </summary>
        private const string ProxyProtocolMarker = "://";
        private const string ProxyScheme = "http";
        private const string ProxyAuthNone = "None";

        private readonly IConfiguration _config;

        private static readonly Regex ProtocolPattern = new Regex(@".+(?=://)", RegexOptions.Compiled);

        public HttpClientHandlerProxyFactory(IConfiguration config)
        {
            _config = config;
        }

        public bool TryCreate(out WebProxy webProxy)
        {
            webProxy = null;

            if (!_config.GetBoolValue("api.proxy.enable"))
            {
                return false;
            }

            var proxyAddress = _config.GetStringValue("api.proxy.url");
            var proxyAuth = _config.GetStringValue("api.proxy.auth_type");
            var user = _config.GetStringValue("api.proxy.user");
            var pass = _config.GetStringValue("api.proxy.pass");

            // Sanitized before the warning so the log shows the normalized URI, or nothing when
            // the address is rejected.
            var proxyUri = SanitizeProxyAddress(proxyAddress);

            Logging.LogWarning(() =>
                $"Proxy is enabled. Initializing proxy configuration for '{proxyUri}' ({proxyAuth}).");

            if (proxyUri == null)
            {
                Logging.LogError(() =>
                    "Proxy URL is NOT valid. Disabling proxy.");
                return false;
            }

            webProxy = new WebProxy { Address = proxyUri };

            // The auth type string, such as Basic or NTLM, is compared with "None" in any casing;
            // an empty value or "None" leaves the proxy without credentials.
            if (!string.IsNullOrEmpty(proxyAuth) && !String.Equals(proxyAuth, ProxyAuthNone, StringComparison.OrdinalIgnoreCase))
            {
                var networkCredentials = GetCredentials(user, pass);
                // The cache is keyed by proxy URI and auth type, so these credentials are offered
                // only for that scheme on that address.
                var credentialCache = new CredentialCache { { webProxy.Address, proxyAuth, networkCredentials } };
                webProxy.Credentials = credentialCache;
            }

            Logging.LogInfo(() => "Proxy configuration was successful.");

            return true;
        }

        public static Uri SanitizeProxyAddress(string proxyAddress)
        {
            if (string.IsNullOrEmpty(proxyAddress))
            {
                return null;
            }

            if (proxyAddress.StartsWith(ProxyProtocolMarker))
            {
                Logging.LogDebug(() => "Prepending supplied proxy address with HTTP protocol.");
                proxyAddress = ProxyScheme + proxyAddress;
            }
            else if (proxyAddress.Contains(ProxyProtocolMarker) && !proxyAddress.StartsWith(ProxyValidStart))
            {
                Logging.LogError(() =>
                    "Invalid proxy address. The .NET Framework only supports HTTP proxy instances.");
                proxyAddress = ProtocolPattern.Replace(proxyAddress, ProxyScheme);
            }
            else if (!proxyAddress.StartsWith(ProxyValidStart, StringComparison.OrdinalIgnoreCase))
            {
                Logging.LogDebug(() => "Prepending supplied proxy address with HTTP protocol.");
                // No scheme at all, so the http prefix is added.
                proxyAddress = ProxyValidStart + proxyAddress;
            }

            if (Uri.TryCreate(proxyAddress, UriKind.Absolute, out Uri proxyUri))
            {
                if (proxyUri.Scheme == ProxyScheme)
                {
                    Logging.LogInfo(() => $"Using proxy address from configuration: {proxyUri}");
                    return proxyUri;
                }

                Logging.LogError(
                    "Invalid proxy address. The .NET Framework only supports HTTP proxy instances - {0}",
                    proxyAddress);
            }
            else
            {
                Logging.LogError("Invalid proxy address - {0}", proxyAddress);
            }

            // A null result makes TryCreate log an error and run without a proxy.
            return null;
        }

        private static NetworkCredential GetCredentials(string userName, string password)
        {
            if (string.IsNullOrEmpty(userName))
            {
                return null;
            }

            var groups = StringSplitUtil.Split(userName, StringSplitUtil.BackslashSeparator);
            switch (groups.Length)
            {
                case 1:
                    // user
                    return new NetworkCredential(groups[0], password);
                case 2:
                    // domain\user
                    return new NetworkCredential(groups[1], password, groups[0]);
                default:
                    Logging.LogError(() => $"Proxy user is invalid. Got '{userName}'.");
                    break;
            }

            return null;
        }
    }
}
