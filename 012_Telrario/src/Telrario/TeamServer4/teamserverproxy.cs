using System;
using System.Net;
using System.Text.RegularExpressions;
using DalteNo.CommonConfig;
using DalteNo.Utilities;
using DalteNo.Logs;

namespace Telrario.TeamServer4
{
    public static class TeamServerProxy
    {
        private const string PROXY_DEFAULT_PROTOCOL = "http://";
        private const string PROXY_PROTOCOL_SPLITTER = "://";
        private const string PROXY_PROTOCOL_DEFAULT = "http";
        private const string PROXY_AUTH_TYPE_NONE = "None";
        private static readonly Regex ProtocolRegex = new Regex(".+(?=://)", RegexOptions.Compiled);

        /// <summary>
        /// Stays null until Initialize succeeds; a disabled or failed later call returns false but
        /// leaves any proxy set by an earlier call in place.
        /// </summary>
        public static WebProxy WebProxy { get; private set;}

        /// <summary>
        /// Initializes a web proxy for web traffic if it has been enabled in the configs. Will
        /// return false if disabled.
        /// </summary>
        public static bool Initialize(IConfig config)
        {
            var proxyEnabled = config.GetBoolValue("api.proxy.enable");
            if (!proxyEnabled) return false;

            Logging.LogInfo(() => "Proxy is enabled. Initializing proxy configuration.");
            var proxyAddress = config.GetStringValue("api.proxy.url");
            var proxyAuthType = config.GetStringValue("api.proxy.auth_type");
            var proxyUserName = config.GetStringValue("api.proxy.user");
            var proxyPasword = config.GetStringValue("api.proxy.pass");

            var proxyUri = SanitizeProxyAddress(proxyAddress);
            // A null URI means the address could not be made into an absolute http URI; the method
            // gives up before creating a proxy.
            if (proxyUri == null)
            {
                Logging.LogError("Proxy URL is NOT valid. Disabling proxy. Proxy URL was:{0}", proxyAddress);
                return false;
            }

            WebProxy = new WebProxy { Address = proxyUri };

            // The comparison with "None" is case-sensitive, and any other non-empty value is
            // passed unchanged as the authentication scheme name for the cache entry.
            if (!String.IsNullOrEmpty(proxyAuthType) 
                && proxyAuthType != PROXY_AUTH_TYPE_NONE)
            {
                var credentials = CreateCredentials(proxyUserName, proxyPasword);
                var credentialCache = new CredentialCache();
                credentialCache.Add(WebProxy.Address, proxyAuthType, credentials);
                WebProxy.Credentials = credentialCache;
            }

            Logging.LogInfo(() => "Proxy configuration was successful.");
            return true;
        }

        public static Uri SanitizeProxyAddress(string proxyAddress)
        {
            if (String.IsNullOrEmpty(proxyAddress))
            {
                return null;
            }

            if (proxyAddress.StartsWith(PROXY_PROTOCOL_SPLITTER))
            {
                var suppliedAddress = proxyAddress;
                Logging.LogDebug(() => $"Prepending supplied proxy address with HTTP protocol - {suppliedAddress}");
                proxyAddress = PROXY_PROTOCOL_DEFAULT + proxyAddress;
            }
            else if (proxyAddress.Contains(PROXY_PROTOCOL_SPLITTER) && !proxyAddress.StartsWith(PROXY_DEFAULT_PROTOCOL))
            {
                Logging.LogError("Invalid proxy address. The .NET Framework only supports HTTP proxy instances - {0}", proxyAddress);
                proxyAddress = ProtocolRegex.Replace(proxyAddress, PROXY_PROTOCOL_DEFAULT);
            }
            else if(!proxyAddress.StartsWith(PROXY_DEFAULT_PROTOCOL, StringComparison.OrdinalIgnoreCase))
            {
                var suppliedAddress = proxyAddress;
                Logging.LogDebug(() => $"Prepending supplied proxy address with HTTP protocol - {suppliedAddress}");
                proxyAddress = PROXY_DEFAULT_PROTOCOL + proxyAddress;
            }

            if (Uri.TryCreate(proxyAddress, UriKind.Absolute, out var proxyUri))
            {
                // Uri lowercases the scheme, so the case-sensitive compare with "http" holds for
                // any spelling. This check rejects results that parse but still carry another
                // scheme.
                if (proxyUri.Scheme == PROXY_PROTOCOL_DEFAULT)
                {
                    Logging.LogInfo(() => $"Using proxy address from configuration: {proxyUri.ToString()}");
                    return proxyUri;
                }

                Logging.LogError("Invalid proxy address. The .NET Framework only supports HTTP proxy instances - {0}", proxyAddress);
                return null;
            }

            Logging.LogError("Invalid proxy address - {0}", proxyAddress);
            return null;
        }

        private static NetworkCredential CreateCredentials(string proxyUserName, string proxyPassword)
        {
            // With no user name, no credential object is built.
            if (String.IsNullOrEmpty(proxyUserName))
                return null;

            var splitUsername = StringSplitUtil.Split(proxyUserName, StringSplitUtil.BackslashSeparator);
            switch (splitUsername.Length)
            {
                case 1:
                    return new NetworkCredential(splitUsername[0], proxyPassword);
                case 2:
                    return new NetworkCredential(splitUsername[1], proxyPassword, splitUsername[0]);
                default:
                    Logging.LogError("App.Config Proxy UserName is invalid");
                    return null;
            }
        }
    }
}
