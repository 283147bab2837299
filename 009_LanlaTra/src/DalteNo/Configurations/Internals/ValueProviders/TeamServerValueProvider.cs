/*
 * Answers requests from the app-creation settings and features attached to the request, matching
 * each Common-dialect key through SettingsHelpers. It takes no value source, so Source is null.
 */
using DalteNo.Configurations.Internals.Helpers;
using DalteNo.Configurations.Internals.Models;

namespace DalteNo.Configurations.Internals.ValueProviders
{
    public class TeamServerValueProvider : ValueProvider
    {
        public override int Order => 50;
        public override string FriendlyName => "team-server";

        public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
        {
            // For each key, app-creation settings are checked before features, so a key held by
            // both returns the app-creation value. An earlier key in the dialect list beats a
            // later one.
            foreach (var reqKey in request.GetDialect(KeyDialect.Common))
            {
                if (request.AppCreationSettings != null)
                {
                    if (SettingsHelpers.TryGetAppCreationValue(reqKey.Key, request.AppCreationSettings, out var acValue))
                    {
                        return Handled(acValue, reqKey);
                    }
                }

                if (request.Features != null)
                {
                    if (SettingsHelpers.TryGetFeatureValue(reqKey.Key, request.Features, out var featureValue))
                        return Handled(featureValue, reqKey);
                }
            }

            // With both collections null, every request is NotFound.
            return NotFound();
        }
    }
}
