/*
 * Builds status-report tags naming each setting whose value differs between the base configuration
 * and the one registered under the "Layered" key. Only keys the base configuration lists are
 * checked, so a key present solely in the layered configuration produces no tag.
 */
using Autofac.Features.AttributeFilters;
using DalteNo.Configurations;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Telemetry.StatusReports.TagGenerators
{
    public class LayeredConfigReportTagGenerator : IStatusReportTagGenerator
    {
        private readonly IConfiguration _config;
        private readonly IConfiguration _layeredConfig;

        public LayeredConfigReportTagGenerator(IConfiguration config, [KeyFilter("Layered")] IConfiguration layeredConfig)
        {
            _config = config;
            _layeredConfig = layeredConfig;
        }

        /// <summary>
        /// Runs synchronously: the cancellation token is not consulted and the result is an already
        /// completed task.
        /// </summary>
        public Task<IReadOnlyDictionary<string, string>> CreateTags(CancellationToken cancellationToken = default)
        {
            return GetSettingsAffectedByLayeredConfig();
        }

        private Task<IReadOnlyDictionary<string, string>> GetSettingsAffectedByLayeredConfig()
        {
            var dictionary = new Dictionary<string, string>();

            foreach (string key in _config.GetKeys())
            {
                string configValue = _config.GetValue<string>(key);
                string layeredConfigValue = _layeredConfig.GetValue<string>(key);
                // Ordinal comparison, so "True" against "true" counts as changed, while two nulls
                // count as equal; key "a" with "1" in the base and "2" layered yields
                // valueLayered_a = True.
                bool layeredConfigChangesTheValue = !string.Equals(
                    configValue, layeredConfigValue, System.StringComparison.Ordinal);

                if (layeredConfigChangesTheValue)
                {
                    dictionary.Add("valueLayered_" + key, "True");

                }
            }
                        
            return Task.FromResult<IReadOnlyDictionary<string, string>>(dictionary);
        }
    }
}
