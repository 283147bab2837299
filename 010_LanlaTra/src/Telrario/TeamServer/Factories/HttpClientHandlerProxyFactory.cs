using DalteNo;
using DalteNo.Configurations;
using Telrario.TeamServer.Clients;
using System;
using System.Net;
using System.Text.RegularExpressions;
using NLog;
using DalteNo.Utilities;

namespace Telrario.TeamServer.Factories
{
    public partial class HttpClientHandlerProxyFactory : IHttpClientHandlerProxyFactory
    {
        private const string ProxyValidStart = "http://";
        /// <remarks>
        /// Separates the scheme from the rest of an address.
        /// </remarks>
        private const string ProxyProtocolMarker = "://";
        private const string ProxyScheme = "http";
        private const string ProxyAuthNone = "None";

        private static readonly ILogger Logger =
            DalteNo.Logs.NLogManager.CreateLogger(nameof(
                HttpClientHandlerProxyFactory));

        private static readonly Regex ProtocolPattern =
            new Regex(@".+(?=://)", RegexOptions.Compiled);

        private readonly IConfiguration _config;

        public HttpClientHandlerProxyFactory(IConfiguration config)
        {
            _config = config;
        }

        public static Uri SanitizeProxyAddress(string proxyAddress)
        {
            // Proxy address is not set.
            if (string.IsNullOrEmpty(proxyAddress))
            {
                return null;
            }

            // Proxy address has a scheme separator but no scheme.
            if (proxyAddress.StartsWith(ProxyProtocolMarker))
            {
                Logger.Debug(() => "Prepending supplied proxy address with HTTP protocol.");
                proxyAddress = ProxyScheme + proxyAddress;
            }
            // Proxy address has a scheme, but not the HTTP scheme.
            else if (proxyAddress.Contains(ProxyProtocolMarker) &&
                     !proxyAddress.StartsWith(ProxyValidStart))
            {
                Logger.Error(
                    "Invalid proxy address. The .NET Framework only supports HTTP proxy instances.");
                proxyAddress = ProtocolPattern.Replace(proxyAddress, ProxyScheme);
            }
            // Proxy address has no scheme.
            else if (
                !proxyAddress.StartsWith(ProxyValidStart, StringComparison.OrdinalIgnoreCase))
            {
                Logger.Debug(() => "Prepending supplied proxy address with HTTP protocol.");
                proxyAddress = ProxyValidStart + proxyAddress;
            }

            // Proxy is formatted correctly.
            if (Uri.TryCreate(proxyAddress, UriKind.Absolute, out Uri proxyUri))
            {
                if (proxyUri.Scheme == ProxyScheme)
                {
                    Logger.Info(() => $"Using proxy address from configuration: {proxyUri}");
                    return proxyUri;
                }
                else
                {
                    Logger.Error(
                        "Invalid proxy address. The .NET Framework only supports HTTP proxy instances - {0}",
                        proxyAddress);
                }
            }
            // Proxy address has unrecognized format.
            else
            {
                Logger.Error("Invalid proxy address - {0}", proxyAddress);
            }

            return null;
        }

        /// <summary>
        /// Parses proxy credentials. The user name may be prefixed with a machine name
        /// followed by a backslash.
        /// </summary>
        /// <param name="userName">A username</param>
        /// <param name="password">A password</param>
        /// <returns>WebProxy credentials differentiated by an optional workstation/machine</returns>
        private static NetworkCredential GetCredentials(string userName, string password)
        {
            if (string.IsNullOrEmpty(userName))
            {
                return null;
            }

            // Attempt to parse out a machine name.
            var credentialNames = StringSplitUtil.Split(userName, StringSplitUtil.BackslashSeparator);

            switch (credentialNames.Length)
            {
                case 1:
                    return new NetworkCredential(credentialNames[0], password);
                case 2:
                    return new NetworkCredential(credentialNames[1], password, credentialNames[0]);
                default:
                    Logger.Error($"Proxy user is invalid. Got '{userName}'.");
                    break;
            }

            return null;
        }
    }
}
