/*
 * Reports which settings the layered configuration changes. Every key of the main configuration is
 * looked up in both the main and the "Layered"-keyed configuration as a string. Each key whose two
 * values differ becomes a tag named "valueLayered_<key>" with value "True".
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autofac.Features.AttributeFilters;
using DalteNo.Configurations;
using DalteNo.Telemetry.StatusReports;

namespace DalteNo.Telemetry.StatusReports.TagGenerators
{
    public class LayeredConfigReportTagGenerator : IStatusReportTagGenerator
    {
        private readonly IConfiguration _config;
        /// <summary>
        /// Injected through the "Layered" key filter, so it is a different registration from
        /// _config.
        /// </summary>
        private readonly IConfiguration _layeredConfig;

        public LayeredConfigReportTagGenerator(
            IConfiguration config,
            [KeyFilter("Layered")]IConfiguration layeredConfig
            )
        {
            _config = config;
            _layeredConfig = layeredConfig;
        }
        public Task<IReadOnlyDictionary<string, string>> CreateTags(CancellationToken cancellationToken = default)
        {
            return GetSettingsAffectedByLayeredConfig();
        }

        private Task<IReadOnlyDictionary<string, string>> GetSettingsAffectedByLayeredConfig()
        {
            var settingsAffectedByLayeredConfig = new Dictionary<string, string>();

            // Only keys known to the main configuration are checked, so a key that exists only in
            // the layered one yields no tag.
            foreach (var configKey in _config.GetKeys())
            {
                var configValue = _config.GetValue<string>(configKey);
                var layeredConfigValue = _layeredConfig.GetValue<string>(configKey);

                // The comparison is ordinal and case-sensitive. Two nulls count as equal, but a
                // null against any value is a difference.
                var settingIsAffectedByLayeredConfig = !String.Equals(configValue, layeredConfigValue, StringComparison.Ordinal);
                if (settingIsAffectedByLayeredConfig)
                {
                    settingsAffectedByLayeredConfig.Add($"valueLayered_{configKey}", "True");
                }
            }

            // The work is synchronous, so the dictionary comes back in an already completed task.
            return Task.FromResult<IReadOnlyDictionary<string, string>>(
                settingsAffectedByLayeredConfig
            );
        }
    }
}
