using System.Linq;
using DalteNo.CommonConfig.Providers.TeamServer;
using DalteNo.Configurations.Models;
using DalteNo.TeamServerMessages;

namespace DalteNo.Configurations.ValueProviders
{
    /// <summary>
    /// Serves settings applied from TS
    /// </summary>
    public class TeamServerValueProvider : ValueProvider
    {
        /// <summary>
        /// The precedence order value for this provider.
        /// Precedence is determined by a for loop across providers in ConfigurationManager.
        /// I.E. order 10 has precedence over order 20.
        /// </summary>
        public override int Order => 50;

        /// <summary>
        /// The concrete name of the ValueProvider for friendly error messages.
        /// Return nameof(YourClass).
        /// </summary>
        public override string FriendlyName => "team-server";

        /// <summary>
        /// Looks up the requested key in the app creation settings and the features sent by TS.
        /// </summary>
        public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
        {
            foreach (var translated in request.GetDialect(KeyDialect.Common))
            {
                // App creation settings are checked before features, so when a key appears in
                // both, the app creation setting wins.
                if (request.AppCreationSettings != null &&
                    TeamServerConfig.TryGetAppCreationValue(translated.Key, request.AppCreationSettings, out object appCreationValue))
                {
                    // Arrays are joined with commas so that ArrayValueConverter can split them
                    // again; an empty array gives "".
                    if (appCreationValue is string[] collection)
                    {
                        string stringified = string.Empty;
                        if (collection.Length != 0)
                        {
                            stringified = string.Join(",", collection.ToList());
                        }
                        return Handled(stringified, translated);
                    }
                    return Handled(appCreationValue.ToString(), translated);
                }

                if (request.Features != null &&
                    TeamServerConfig.TryGetFeatureValue(translated.Key, request.Features, out object featureValue))
                {
                    // This calls ToString on the feature value without a null check.
                    return Handled(featureValue.ToString(), translated);
                }
            }

            return NotFound();
        }
    }
}
