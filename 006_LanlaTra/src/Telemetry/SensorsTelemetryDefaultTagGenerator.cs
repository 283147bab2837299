/*
 * Builds the default telemetry tags. These are the awaited application id and whether profiler
 * chaining is active. When running on Azure, selected Azure environment variables are added as
 * well, copied as they are.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Telemetry;
using DalteNo.Wrappers;
using LanlaTra.Telemetry.Data.Getters;

namespace LanlaTra.Telemetry
{
    public class SensorsTelemetryDefaultTagGenerator : ITelemetryDefaultTagGenerator
    {
        private readonly ApplicationIdGetter _applicationIdGetter;
        private readonly ProfilerChainingGetter _profilerChainingGetter;
        private readonly DalteNo.Utilities.IRuntimeUtil _runtimeUtil;
        private readonly IEnvironmentWrap _environmentWrap;
        /// <summary>
        /// These variable names are also used as the tag keys.
        /// </summary>
        private readonly List<string> _azureEnvVarKeys = new List<string>{ "WEBSITE_PHYSICAL_MEMORY_MB", "WEBSITE_PLATFORM_VERSION", "WEBSITE_SKU" };

        public SensorsTelemetryDefaultTagGenerator(ApplicationIdGetter applicationIdGetter, ProfilerChainingGetter profilerChainingGetter, DalteNo.Utilities.IRuntimeUtil runtimeUtil, IEnvironmentWrap environmentWrap)
        {
            _applicationIdGetter = applicationIdGetter;
            _profilerChainingGetter = profilerChainingGetter;
            _runtimeUtil = runtimeUtil;
            _environmentWrap = environmentWrap;
        }

        public async Task<IReadOnlyDictionary<string, string>> CreateTags(CancellationToken cancellationToken = default)
        {
            // bool.ToString gives "True" or "False".
            var tags = new Dictionary<string, string>
            {
                { "applicationId", await _applicationIdGetter.GetApplicationId(cancellationToken) },
                { "profilerChainingEnabled", _profilerChainingGetter.IsChaining().ToString() }
            };

            if (_runtimeUtil.AzureEnvironment)
            {
                foreach (var tagKey in _azureEnvVarKeys)
                {
                    var tagValue = _environmentWrap.GetEnvironmentVariable(tagKey);

                    // Unset or empty variables are left out instead of being added as empty tags.
                    if (!string.IsNullOrEmpty(tagValue))
                    {
                        tags.Add(tagKey, tagValue);
                    }
                }
            }

            return tags;
        }
    }
}
