/*
 * Turns the api.proxy.* configuration into a WebProxy for HttpClientHandler instances. TryCreate
 * returns false with a null proxy when the proxy is disabled or its URL cannot be made into an
 * http URI. Otherwise it builds the proxy and, for any auth type other than empty or None,
 * attaches credentials stored under that auth type. SanitizeProxyAddress coerces the configured
 * address to the http scheme. GetCredentials splits an optional domain prefix off the configured
 * user name.
 */
using NLog;
using System;
using System.Net;
using System.Text.RegularExpressions;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServer;
using DalteNo.Utilities;

namespace Telrario.TeamServer4.Http
{
    public class HttpClientHandlerProxyFactory : IHttpClientHandlerProxyFactory
    {
        private readonly IConfiguration _config;

        public HttpClientHandlerProxyFactory(IConfiguration config)
        {
            _config = config;
        }

        /// <summary>
        /// Try to create a webproxy for supplied config settings
        /// </summary>
        /// <returns>True if valid proxy was created</returns>
        public bool TryCreate(out WebProxy webProxy)
        {
            webProxy = null;

            // A disabled proxy returns before any other proxy key is read.
            if (!_config.GetBoolValue("api.proxy.enable"))
            {
                return false;
            }

            // Get proxy Url from IConfiguration and sanitize it for .NET
            var proxyUrl = _config.GetStringValue("api.proxy.url");
            var proxyAuth = _config.GetStringValue("api.proxy.auth_type");
            var user = _config.GetStringValue("api.proxy.user");
            var pass = _config.GetStringValue("api.proxy.pass");

            // The sanitized URI is logged before the null check, so an invalid URL is logged as
            // empty just before the error line.
            var proxyUri = SanitizeProxyAddress(proxyUrl);
            Logging.LogWarning(() => $"Proxy is enabled. Initializing proxy configuration for '{proxyUri}' ({proxyAuth}).");
            if (proxyUri == null)
            {
                Logging.LogError(() => "Proxy URL is NOT valid. Disabling proxy.");
                return false;
            }

            // Create proxy
            webProxy = new WebProxy
            {
                Address = proxyUri
            };

            // Set proxy User/Pass if applicable
            if (!string.IsNullOrEmpty(proxyAuth) && !string.Equals(proxyAuth, ProxyAuthNone, StringComparison.OrdinalIgnoreCase))
            {
                // The configured auth type string becomes the CredentialCache authentication type
                // for the proxy address; the comparison with None above ignores case.
                var credentials = GetCredentials(user, pass);
                var credentialCache = new CredentialCache();
                credentialCache.Add(webProxy.Address, proxyAuth, credentials);
                webProxy.Credentials = credentialCache;
            }

            Logging.LogInfo(() => "Proxy configuration was successful.");

            return true;
        }

        private const string ProxyValidStart = "http://";
        private const string ProxyProtocolMarker = "://";
        /// <summary>
        /// The greedy match takes all text before the last "://", so the replacement below swaps
        /// whatever scheme is present for http.
        /// </summary>
        private static readonly Regex ProtocolPattern = new Regex(@".+(?=://)", RegexOptions.Compiled);
        private const string ProxyScheme = "http";
        private const string ProxyAuthNone = "None";

        /// <summary>
        /// Cleans the proxy url to ensure it is sanitized for .NET framework
        /// </summary>
        /// <param name="proxyAddress"></param>
        /// <returns>An sanitized URI from supplied address. Null if invalid</returns>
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
                Logging.LogError(() => "Invalid proxy address. The .NET Framework only supports HTTP proxy instances.");
                proxyAddress = ProtocolPattern.Replace(proxyAddress, ProxyScheme);
            }
            else
            {
                if (!proxyAddress.StartsWith(ProxyValidStart, StringComparison.OrdinalIgnoreCase))
                {
                    Logging.LogDebug(() => "Prepending supplied proxy address with HTTP protocol.");
                    proxyAddress = ProxyValidStart + proxyAddress;
                }
            }

            if (Uri.TryCreate(proxyAddress, UriKind.Absolute, out var proxyUri))
            {
                // Any string that parses with a scheme other than http is logged and rejected, so
                // only http proxy URIs are returned.
                if (proxyUri.Scheme == ProxyScheme)
                {
                    Logging.LogInfo(() => $"Using proxy address from configuration: {proxyUri}");
                    return proxyUri;
                }
                
                Logging.LogError("Invalid proxy address. The .NET Framework only supports HTTP proxy instances - {0}", proxyAddress);
            }
            else
            {
                Logging.LogError("Invalid proxy address - {0}", proxyAddress);
            }

            return null;
        }

        /// <summary>
        /// Creates a credential from user string typically:
        /// mydomain\mydomainuser or myuser
        /// </summary>
        /// <param name="userName">Userstring supplied in configuration</param>
        /// <param name="password">Password supplied in configuration</param>
        /// <returns>A credential with supplied user/pass. Null if invalid</returns>
        private static NetworkCredential GetCredentials(string userName, string password)
        {
            // With no user name there is no credential, and the caller passes that null straight
            // on to CredentialCache.Add.
            if (string.IsNullOrEmpty(userName))
            {
                return null;
            }

            var userArray = StringSplitUtil.Split(userName, StringSplitUtil.BackslashSeparator);
            // One part is used as the user name alone; two parts are read as domain then user, so
            // "DOMAIN\svc" gives domain DOMAIN and user svc. Any other count is logged and yields
            // null.
            switch (userArray.Length)
            {
                case 1:
                {
                    return new NetworkCredential(userArray[0], password);
                }
                case 2:
                {
                    return new NetworkCredential(userArray[1], password, userArray[0]);
                }
            }

            Logging.LogError(() => $"Proxy user is invalid. Got '{userName}'.");
            return null;
        }
    }
}
