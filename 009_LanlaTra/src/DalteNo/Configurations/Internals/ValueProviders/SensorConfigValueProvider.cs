/*
 * Serves setting values cached in SensorConfigValueSource, but declines any key that the request's
 * app-creation settings or features also carry. A first pass over the Common-dialect keys returns
 * NotFound as soon as either holds one of them. TeamServerValueProvider reads those same settings.
 * Only when no key is claimed there does a second pass read the cache.
 */
using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Configurations.Internals.Helpers;

namespace DalteNo.Configurations.Internals.ValueProviders
{
    public class SensorConfigValueProvider : ValueProvider
    {
        private readonly SensorConfigValueSource source;

        /// <summary>
        /// Order 40 sits between the YAML provider at 30 and the team-server provider at 50.
        /// </summary>
        public override int Order { get { return 40; } }

        public override string FriendlyName
        {
            get { return "service-provided-values-cached"; }
        }

        public SensorConfigValueProvider(SensorConfigValueSource source) : base(source)
        {
            this.source = source;
        }

        public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
        {
            /* check AC rdo */
            foreach (var reqKey in request.GetDialect(KeyDialect.Common))
            {
                // Either collection may be null, and a null one is simply not checked.
                if (request.AppCreationSettings != null)
                {
                    if (SettingsHelpers.TryGetAppCreationValue(reqKey.Key, request.AppCreationSettings, out _))
                    {
                        // A match on any key ends the request, even if the cache holds a value for
                        // a different key.
                        return NotFound();
                    }
                }

                /* check features */
                if (request.Features != null)
                {
                    if (SettingsHelpers.TryGetFeatureValue(reqKey.Key, request.Features, out _))
                        return NotFound();
                }
            }
            /* check cache */
            foreach (var reqKey in request.GetDialect(KeyDialect.Common))
            {
                // Each pass of this loop looks up the translated key, and reqKey supplies
                // the dialect reported in the response.
                if (source.TryGetValue(reqKey.Key, out var value))
                {
                    // A cached empty value is skipped, so the next dialect key is tried.
                    if (!string.IsNullOrEmpty(value))
                    {
                        return Handled(value, reqKey);
                    }
                }
            }

            return NotFound();

        }
    }
}
