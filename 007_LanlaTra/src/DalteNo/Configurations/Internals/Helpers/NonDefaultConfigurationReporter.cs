using System;
using System.Collections.Generic;
using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Internals.ValueProviders;

namespace DalteNo.Configurations.Internals.Helpers
{
    /// <summary>
    /// Allows a third-party library to report on the properties that resolve to their configured values.
    /// </summary>
    public class NonDefaultConfigurationReporter
    {
        // Sensitive configuration keys that we intentionally redact when reporting.
        private static readonly HashSet<string> SensitiveKeys = new(StringComparer.OrdinalIgnoreCase)
        {
            "api.api_key",
            "api.service_key",
            "api.proxy.pass",
        };

        private readonly IConfiguration _configuration;
        private readonly ITranslationBuilder _translationBuilder;

        public NonDefaultConfigurationReporter(IConfiguration configuration, ITranslationBuilder translationBuilder)
        {
            _configuration = configuration;
            _translationBuilder = translationBuilder;
        }

        /// <summary>
        /// Returns a collection of key/value pairs for the configuration keys that did not come from the defaults.yml file.
        /// </summary>
        public IEnumerable<DefaultConfigurationReporterResult> GetNonDefaultKeys()
        {
            // The method yields lazily, so every value is resolved only while the caller
            // enumerates, and a second enumeration resolves them all again.
            foreach (var key in _configuration.GetKeys())
            {
                var translation = _translationBuilder.Build(key);
                // Each key is requested as a string, so it can be reported whatever its real type,
                // and it is looked up under its translated dialect names as well.
                var request = new ConfigurationRequest(typeof(string), key, translation.TranslatedDialects);

                var requestResult = _configuration.RequestValue(request, false);

                if (!requestResult.Resolved)
                {
                    continue;
                }

                var provider = requestResult.Provider;

                // We should skip configuration values that resolve to the default or already known values
                if (provider is null
                    || provider is DefaultValueProvider
                    || provider is InternalValueProvider)
                {
                    continue;
                }

                var rawResult = requestResult.Response;
                if (rawResult is null)
                {
                    continue;
                }

                // A key that resolved to a null value has nothing to report and is skipped.
                if (rawResult.Value is null)
                {
                    continue;
                }

                // Sensitive keys are reported with a sanitized value.
                bool redacted = SensitiveKeys.Contains(key);
                // Matching ignores case, so any casing of a sensitive key is hidden.
                string value = redacted ? "<redacted>" : rawResult.Value;

                yield return new DefaultConfigurationReporterResult(key, value, provider.FriendlyName, requestResult.Response.FriendlyMetadata, redacted);
            }
        }
    }
    /// <summary>
    /// To use in NonDefaultConfigurationReporter
    /// </summary>
    /// <param name="Redacted">True when the value was a sensitive key and the actual value was replaced with &lt;redacted&gt;.</param>
    public record DefaultConfigurationReporterResult(
        string Key,
        string ResponseValue,
        string ProviderFriendlyName,
        string ProviderFriendlyMetadata,
        bool Redacted);
}
