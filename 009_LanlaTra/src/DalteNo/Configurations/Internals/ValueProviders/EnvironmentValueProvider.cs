/*
 * Answers requests from environment variables read through IEnvironment, trying every
 * Environment-dialect key before any LegacyAzureEnvironment key.
 */
using System;
using System.Linq;

using DalteNo.Configurations.Internals.Models;
using DalteNo.Wrappers;

namespace DalteNo.Configurations.Internals.ValueProviders
{
    public class EnvironmentValueProvider : ValueProvider
    {
        private readonly IEnvironment environment;

        public override int Order => 10;
        public override string FriendlyName => "environment";

        /// <summary>
        /// Uses the parameterless base constructor, so Source stays null for this provider.
        /// </summary>
        public EnvironmentValueProvider(IEnvironment environment)
        {
            this.environment = environment;
        }

        public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
        {
            // The first non-empty match wins, so a variable named in the Environment dialect takes
            // precedence over its legacy Azure form when both are set.
            var potentialKeys = request.GetDialect(KeyDialect.Environment)
                .Concat(request.GetDialect(KeyDialect.LegacyAzureEnvironment));

            foreach (var envKey in potentialKeys)
            {
                var env = environment.GetEnvironmentVariable(envKey.Key);
                // A variable set to an empty string counts as unset, and the search moves on to
                // the next key.
                if (!String.IsNullOrEmpty(env))
                {
                    return Handled(env, envKey);
                }
            }

            return NotFound();
        }
    }
}
