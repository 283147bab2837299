using DalteNo.Configurations.Models;
using DalteNo.Configurations.ValueSources;
using DalteNo.CommonConfig.Providers.TeamServer;

namespace DalteNo.Configurations.ValueProviders
{
    /// <summary>
    /// Returns values from the application creation settings and features sent by the server.
    /// </summary>
    public class TeamServerValueProvider : ValueProvider
    {
        public override int Order => 50;
        public override string FriendlyName => "team-server";

        /// <summary>
        /// Read a value from the server-provided settings (already in memory).
        /// </summary>
        /// <param name="request">The request parameters.</param>
        /// <returns>The response to the lookup.</returns>
        public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
        {
            foreach (var translatedDialect in request.GetDialect(KeyDialect.Common))
            {
                // App Creation Settings
                if (request.AppCreationSettings != null
                    && AppCreationSettingComposite.TrySetting(
                        translatedDialect.Key, request.AppCreationSettings, out object value))
                {
                    // String arrays are joined with commas; an empty array yields an empty string
                    // that still counts as handled.
                    if (value is string[] array)
                    {
                        var result = string.Empty;
                        if (array.Length != 0)
                        {
                            result = string.Join(",", array);
                        }

                        return Handled(result, translatedDialect);
                    }

                    // value.ToString() assumes TrySetting never returns true with a null value.
                    return Handled(value.ToString(), translatedDialect);
                }

                // Feature detection
                if ((request.Features != null)
                    && AppCreationSettingComposite.TryFeature(translatedDialect.Key, request.Features, out value))
                {
                    // Features are passed on through ToString, so a boolean becomes "True" or
                    // "False".
                    return Handled(value.ToString(), translatedDialect);
                }
            }

            return NotFound();
        }
    }
}
