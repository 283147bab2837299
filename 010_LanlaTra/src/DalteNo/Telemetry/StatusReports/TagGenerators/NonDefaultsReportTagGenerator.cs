/*
 * Turns configuration keys that differ from their defaults into status-report tags. Each tag names
 * the provider that supplied the value rather than the value itself. A fixed set of API keys is
 * left out.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations.Internals.Helpers;

namespace DalteNo.Telemetry.StatusReports.TagGenerators
{
    public class NonDefaultsReportTagGenerator : IStatusReportTagGenerator
    {
        /// <summary>
        /// Matching ignores case, so "API.URL" is excluded just like "api.url".
        /// </summary>
        private static readonly HashSet<string> Exclusions =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "api.url",
                "api.api_key",
                "api.service_key",
                "api.user_name"
            };

        private readonly NonDefaultConfigurationReporter _configurationReporter;

        public NonDefaultsReportTagGenerator(NonDefaultConfigurationReporter configurationReporter)
        {
            _configurationReporter = configurationReporter;
        }

        public Task<IReadOnlyDictionary<string, string>> CreateTags
            (CancellationToken cancellationToken = default) =>
            Task.FromResult(GetNonDefaultConfigSettings());

        private IReadOnlyDictionary<string, string> GetNonDefaultConfigSettings()
        {
            var settings = new Dictionary<string, string>();

            // Excluded keys are skipped before the prefix is added, so the exclusion list holds
            // plain configuration keys.
            foreach (var providerResult in _configurationReporter.GetNonDefaultKeys())
            {
                if (Exclusions.Contains(providerResult.Key))
                    continue;

                // For example, a non-default key "log.level" becomes tag
                // "valueCustomized_log.level" whose value is the provider's friendly name; the
                // configured setting itself is never emitted.
                settings.Add("valueCustomized_" + providerResult.Key,
                    providerResult.ProviderFriendlyName);
            }

            return settings;
        }
    }
}
