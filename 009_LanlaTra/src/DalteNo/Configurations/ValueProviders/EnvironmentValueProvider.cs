using DalteNo.Configurations.Models;
using DalteNo.Configurations.ValueSources;
using DalteNo.Wrappers;
using System;
using System.Linq;

namespace DalteNo.Configurations.ValueProviders
{
    /// <summary>
    /// Returns a valid environment variable value.
    /// </summary>
    public class EnvironmentValueProvider : ValueProvider
    {
        private readonly IEnvironment _environment;

        /// <summary>
        /// Order 10 is the lowest here, which puts environment variables ahead of every other
        /// provider.
        /// </summary>
        public override int Order => 10;
        public override string FriendlyName => "environment";

        public EnvironmentValueProvider(IEnvironment environment)
        {
            _environment = environment;
        }

        /// <summary>
        /// Obtain the setting value from the environment.
        /// </summary>
        /// <param name="request">The request parameters.</param>
        /// <returns>The response to the lookup.</returns>
        public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
        {
            // Standard environment names are tried before the legacy Azure names, so the standard
            // name wins when both are set.
            foreach (var translatedDialect in request.GetDialect(KeyDialect.Environment)
                .Concat(request.GetDialect(KeyDialect.LegacyAzureEnvironment)))
            {
                var value = _environment.GetEnvironmentVariable(translatedDialect.Key);

                // An empty variable counts as unset, so the lookup falls through to the next name
                // or provider.
                if (!string.IsNullOrEmpty(value))
                {
                    return Handled(value, translatedDialect);
                }
            }

            return NotFound();
        }
    }
}
