using DalteNo.Configurations.Models;
using DalteNo.Configurations.ValueSources;
using DalteNo.CommonConfig.Providers.TeamServer;

namespace DalteNo.Configurations.ValueProviders
{
    /// <summary>
    /// Wraps the cached, service-provided configuration values.
    /// </summary>
    public class SensorConfigValueProvider : ValueProvider
    {
        private readonly SensorConfigValueSource _source;

        public SensorConfigValueProvider(SensorConfigValueSource source)
            : base(source)
        {
            this._source = source;
        }

        public override int Order => 40;
        public override string FriendlyName => "service-provided-values-cached";

        /// <summary>
        /// Read a cached value (already in memory).
        /// </summary>
        /// <param name="request">The request parameters.</param>
        /// <returns>The response to the lookup.</returns>
        public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
        {
            // If the key is an app-creation setting or a feature, the cache steps aside so the
            // team-server provider at Order 50 answers from live data.
            foreach (var translatedDialect in request.GetDialect(KeyDialect.Common))
            {
                // App Creation Settings
                if (request.AppCreationSettings != null
                    && AppCreationSettingComposite.TrySetting(
                        translatedDialect.Key, request.AppCreationSettings, out object value))
                {
                    return NotFound();
                }

                // Feature detection
                if ((request.Features != null)
                    && AppCreationSettingComposite.TryFeature(translatedDialect.Key, request.Features, out value))
                {
                    return NotFound();
                }
            }

            foreach (var translatedDialect in request.GetDialect(KeyDialect.Common))
            {
                // The lookup uses each translated spelling of the key in turn.
                if (_source.TryGetValue(translatedDialect.Key, out var value))
                {
                    // An empty cached value counts as missing, so lower-priority providers are
                    // consulted.
                    if (!string.IsNullOrEmpty(value))
                    {
                        return Handled(value, translatedDialect);
                    }
                }
            }

            return NotFound();
        }
    }
}
