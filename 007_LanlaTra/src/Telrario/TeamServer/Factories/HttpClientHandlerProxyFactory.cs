/*
 * Builds an optional WebProxy from configuration for the HTTP handler. TryCreate reads the URL,
 * user, auth type and password, then normalizes the URL through SanitizeProxyAddress, which forces
 * an http scheme. Credentials are attached only when an auth type other than None is set.
 * GetCredentials turns the configured user into a NetworkCredential, optionally with a domain.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Text.RegularExpressions;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Utilities;
using NLog;

namespace Telrario.TeamServer.Factories
{
    public class HttpClientHandlerProxyFactory : IHttpClientHandlerProxyFactory
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(HttpClientHandlerProxyFactory));

        private static readonly Regex ProtocolPattern = new Regex(@".+(?=://)", RegexOptions.Compiled);

        private const string ProxyValidStart = "http://";
        private const string ProxyProtocolMarker = "://";
        private const string ProxyScheme = "http";
        private const string ProxyAuthNone = "None";

        private readonly IConfiguration _config;

        public HttpClientHandlerProxyFactory(IConfiguration config)
        {
            _config = config;
        }

        public bool TryCreate([NotNullWhen(true)] out WebProxy? webProxy)
        {
            webProxy = null;

            if (!_config.GetBoolValue("api.proxy.enable"))
            {
                return false;
            }

            var proxyAddress = _config.GetStringValue("api.proxy.url");
            var proxyUser = _config.GetStringValue("api.proxy.user");
            var proxyAuth = _config.GetStringValue("api.proxy.auth_type");
            var proxyPass = _config.GetStringValue("api.proxy.pass");

            var proxyUri = SanitizeProxyAddress(proxyAddress);

            // Logged before the null check, so an invalid address shows up here with an empty URI.
            Logger.Info(() => string.Format("Proxy is enabled. Initializing proxy configuration for '{0}' ({1}).", proxyUri, proxyAuth));

            if (proxyUri == null)
            {
                Logger.Error("Proxy URL is NOT valid. Disabling proxy.");
                return false;
            }

            webProxy = new WebProxy { Address = proxyUri };

            // If no proxy auth has been set in configuration, do not set proxy credentials
            if (string.IsNullOrEmpty(proxyAuth) || string.Equals(proxyAuth, ProxyAuthNone, StringComparison.OrdinalIgnoreCase))
            {
                Logger.Info(() => "Proxy configuration was successful.");
                return true;
            }

            // May be null when the user is empty or has too many separated parts.
            var networkCreds = GetCredentials(proxyUser, proxyPass);
            // The configured auth type is the authentication scheme key, such as "Basic" or
            // "NTLM", so these credentials are offered only for that scheme at this proxy address.
            var creds = new CredentialCache
            {
                { webProxy.Address, proxyAuth, networkCreds }
            };
            webProxy.Credentials = creds;

            Logger.Info(() => "Proxy configuration was successful.");
            return true;
        }

        /// <summary>
        /// Returns null for empty input, for addresses that do not parse as absolute URIs, and for
        /// any scheme other than http after rewriting.
        /// </summary>
        public static Uri? SanitizeProxyAddress(string proxyAddress)
        {
            if (proxyAddress == null || string.IsNullOrEmpty(proxyAddress))
            {
                return null;
            }

            var startsWithProtocol = proxyAddress.StartsWith(ProxyProtocolMarker);
            if (startsWithProtocol)
            {
                Logger.Debug(() => "Prepending supplied proxy address with HTTP protocol.");
                proxyAddress = ProxyScheme + proxyAddress;
            }
            else if (proxyAddress.Contains(ProxyProtocolMarker) && !proxyAddress.StartsWith(ProxyValidStart))
            {
                Logger.Error("Invalid proxy address. The .NET Framework only supports HTTP proxy instances.");
                proxyAddress = ProtocolPattern.Replace(proxyAddress, ProxyScheme);
            }
            else if (!proxyAddress.StartsWith(ProxyValidStart,
                         StringComparison.OrdinalIgnoreCase))
            {
                Logger.Debug(() => "Prepending supplied proxy address with HTTP protocol.");
                proxyAddress = ProxyValidStart + proxyAddress;
            }

            if (!Uri.TryCreate(proxyAddress, UriKind.Absolute, out var proxyUri))
            {
                Logger.Error("Invalid proxy address - {0}", proxyAddress);
                return null;
            }

            // Uri stores the scheme in lower case, so "HTTP" input passes this ordinal check,
            // while any other scheme is rejected.
            if (proxyUri.Scheme == ProxyScheme)
            {
                Logger.Info(() => string.Format("Using proxy address from configuration: {0}", proxyUri));
                return proxyUri;
            }

            Logger.Error("Invalid proxy address. The .NET Framework only supports HTTP proxy instances - {0}", proxyAddress);

            return null;
        }

        /// <summary>
        /// Splits the user by StringSplitUtil.BackslashSeparator. One part is the user name alone.
        /// Two parts are read as domain then user, so the first part becomes the NetworkCredential
        /// domain. More parts log an error and return null.
        /// </summary>
        private static NetworkCredential? GetCredentials(string userName, string password)
        {
            if (string.IsNullOrEmpty(userName))
            {
                return null;
            }

            var userParts = StringSplitUtil.Split(userName, StringSplitUtil.BackslashSeparator);
            switch (userParts.Length)
            {
                case 1:
                    return new NetworkCredential(userParts[0], password);
                case 2:
                    return new NetworkCredential(userParts[1], password, userParts[0]);
                default:
                    Logger.Error("Proxy user is invalid. Got '" + userName + "'.");
                    break;
            }

            return null;
        }
    }
}
