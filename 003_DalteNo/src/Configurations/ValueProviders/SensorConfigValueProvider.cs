using DalteNo.CommonConfig.Providers.TeamServer;
using DalteNo.Configurations.Models;
using DalteNo.Configurations.ValueSources;

namespace DalteNo.Configurations.ValueProviders
{
    /// <summary>
    /// Its order of 40 puts the cached server values below environment, file and NetCore sources
    /// but above the live server values at 50.
    /// </summary>
    public class SensorConfigValueProvider : ValueProvider
    {
        private readonly SensorConfigValueSource _source;

        /// <summary>
        /// The precedence order value for this provider.
        /// Precedence is determined by a for loop across providers in ConfigurationManager.
        /// I.E. order 10 has precedence over order 20.
        /// </summary>
        public override int Order => 40;

        /// <summary>
        /// The concrete name of the ValueProvider for friendly error messages.
        /// Return nameof(YourClass).
        /// </summary>
        public override string FriendlyName => "service-provided-values-cached";

        public SensorConfigValueProvider(SensorConfigValueSource source) : base(source)
        {
            _source = source;
        }

        /// <summary>
        /// Looks up the requested key in the cached sensor values, unless the server settings can answer it.
        /// </summary>
        public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
        {
            // When a key is one of the live server settings, this cache stays silent so that
            // TeamServerValueProvider, or a source below it, answers the key.
            foreach (var translated in request.GetDialect(KeyDialect.Common))
            {
                // The out value is not used; only the existence of the key decides the outcome.
                if (request.AppCreationSettings != null &&
                    TeamServerConfig.TryGetAppCreationValue(translated.Key, request.AppCreationSettings, out object appCreationValue))
                {
                    // When the AppCreationSettings are not null, we are in a blocking state to the agent
                    // This means we are waiting on the response of the very first call for these app creation settings
                    // and cannot respond with an authoritative value (in the case of a failure, we wouldn't know it yet)
                    return NotFound();
                }

                if (request.Features != null &&
                    TeamServerConfig.TryGetFeatureValue(translated.Key, request.Features, out object featureValue))
                {
                    // When the Features are not null, we are in a blocking state to the agent
                    // This means we are waiting on the response of the very first call for the subscription features
                    // and cannot respond with an authoritative value (in the case of a failure, we wouldn't know it yet)
                    return NotFound();
                }
            }

            // The lookup uses each translated key in turn.
            foreach (var translated in request.GetDialect(KeyDialect.Common))
            {
                // Check to see if the sensor source has a value at the required configurations key
                if (_source.TryGetValue(translated.Key, out string value))
                {
                    // A blank cached value is treated as absent.
                    if (!string.IsNullOrEmpty(value))
                    {
                        // The sensor source has an authoritative non-blank value,
                        // assert handled to terminate the request
                        return Handled(value, translated);
                    }
                }
            }

            return NotFound();
        }
    }
}
