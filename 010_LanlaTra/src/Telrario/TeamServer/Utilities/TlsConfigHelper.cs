/*
 * Reads the api.tls_versions setting and turns it into a TlsConfig. An unset or empty value
 * returns a config with IsSetAndValid false and Protocol left at its default. A value matching one
 * of the known protocol sets marks the config valid and stores that set. SSL3 or any other text
 * logs a warning and leaves the config unset.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using NLog;
using System.Net;

namespace Telrario.TeamServer.Utilities
{
    public class TlsConfigHelper : ITlsConfigHelper
    {
        static readonly ILogger Logger = NLogManager.CreateLogger(nameof(TlsConfigHelper));
        readonly IConfiguration _config;

        public TlsConfigHelper(IConfiguration config)
        {
            _config = config;
        }

        public TlsConfig Get()
        {
            var config = new TlsConfig();
            var tlsVersion = _config.GetStringValue("api.tls_versions");

            if (string.IsNullOrEmpty(tlsVersion))
            {
                Logger.Debug(() => "The option 'api.tls_versions' is not set. Using default behavior (Tls|Tls11|Tls12) unless overridden elsewhere in the AppDomain.");
                return config;
            }

            // The out value is used only on success; on failure the method still sets
            // Tls|Tls11|Tls12, but that value is discarded here.
            if (TryGetSecurityProtocolFromConfigValue(tlsVersion, out var security))
            {
                config.IsSetAndValid = true;
                config.Protocol = security;
            }

            return config;
        }

        static bool TryGetSecurityProtocolFromConfigValue(string tlsVersion, out SecurityProtocolType protocol)
        {
            protocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // Lower-cases the value and removes spaces and parentheses before matching, so "Tls11
            // | Tls12" and "(TLS12)" both match a case. Only the listed combinations match, so
            // "tls|tls12" or comma-separated values fall through.
            switch (tlsVersion.ToLower().Replace(" ", null).Replace("(", null).Replace(")", null))
            {
                // SSL3 gets its own warning but returns false like any unmatched value.
                case "ssl3":
                    Logger.Warn(
                        "TLS Version set to invalid value (Ssl3). Configuration will be ignored. Using default behavior (Tls|Tls11|Tls12) unless overridden elsewhere in the AppDomain.");
                    return false;
                case "tls":
                    protocol = SecurityProtocolType.Tls;
                    return true;
                case "tls11":
                    protocol = SecurityProtocolType.Tls11;
                    return true;
                case "tls12":
                    protocol = SecurityProtocolType.Tls12;
                    return true;
                case "tls|tls11":
                    protocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11;
                    return true;
                case "tls11|tls12":
                    protocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    return true;
                case "tls|tls11|tls12":
                    protocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    return true;
            }
            
            Logger.Warn($"TLS Version value '{tlsVersion}' in configuration is not valid. Using default behavior (Tls|Tls11|Tls12) unless overridden elsewhere in the AppDomain.");
            return false;
        }
    }
}
