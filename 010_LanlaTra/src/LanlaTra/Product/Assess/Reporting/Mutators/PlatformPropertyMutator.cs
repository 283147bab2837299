/*
 * Fills in the finding's platform property from the request's framework, but only when request and
 * activity are present, the framework is not Unknown, the finding has no platform yet and the
 * mapper returns a non-empty name. An existing platform value is never overwritten.
 */
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Finding;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Sensors.Model;
using LanlaTra.Utilities;
using NLog;

namespace LanlaTra.Product.Assess.Reporting.Mutators
{
    public class PlatformPropertyMutator : IVulnerabilityMutator
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(PlatformPropertyMutator));

        public void Mutate(FindingDTM vulnerability, RequestData request, RequestActivity requestActivity)
        {
            if (request is null || requestActivity is null)
            {
                return;
            }

            SetPlatformProperty(vulnerability, requestActivity.Framework);
        }

        private void SetPlatformProperty(FindingDTM vulnerability, AppFrameworkType applicationFramework)
        {
            if (applicationFramework == AppFrameworkType.Unknown)
            {
                return;
            }

            // The dictionary is created before the later checks, so it stays created even if
            // mapping then fails.
            if (vulnerability.Properties is null)
            {
                vulnerability.Properties = new Dictionary<string, string>();
            }

            // Only presence matters; an existing platform value wins over the framework's.
            if (vulnerability.Properties.TryGetValue(FindingProperties.Platform, out string _))
            {
                return;
            }

            string platformFromFramework = AppFrameworkMapper.GetPlatformFromFramework(applicationFramework);

            // A framework the mapper cannot name is logged at debug level and the property is left
            // unset.
            if (string.IsNullOrEmpty(platformFromFramework))
            {
                Logger.Debug($"Failed to map applicationFramework value '{applicationFramework}' to platform property.");
                return;
            }

            vulnerability.Properties.Add(FindingProperties.Platform, platformFromFramework);
        }
    }
}
