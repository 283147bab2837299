using System.Linq;
using DalteNo.Configurations.Models;
using DalteNo.Wrappers;

namespace DalteNo.Configurations.ValueProviders
{
    /// <summary>
    /// Its order of 10 gives environment variables the highest precedence among the providers
    /// shown.
    /// </summary>
    public class EnvironmentValueProvider : ValueProvider
    {
        private readonly IEnvironment _environment;

        /// <summary>
        /// The precedence order value for this provider.
        /// Precedence is determined by a for loop across providers in ConfigurationManager.
        /// I.E. order 10 has precedence over order 20.
        /// </summary>
        public override int Order => 10;

        /// <summary>
        /// The concrete name of the ValueProvider for friendly error messages.
        /// Return nameof(YourClass).
        /// </summary>
        public override string FriendlyName => "environment";

        public EnvironmentValueProvider(IEnvironment environment)
        {
            _environment = environment;
        }

        /// <summary>
        /// Looks up the requested key in the environment variables.
        /// </summary>
        public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
        {
            // Environment-dialect names are tried before the legacy Azure names, and the first
            // match wins.
            foreach (var translated in request.GetDialect(KeyDialect.Environment).Concat(request.GetDialect(KeyDialect.LegacyAzureEnvironment)))
            {
                var value = _environment.GetEnvironmentVariable(translated.Key);
                // An empty variable is treated as unset, so the lookup falls through to the next
                // dialect or to a lower-precedence provider.
                if (!string.IsNullOrEmpty(value))
                {
                    return Handled(value, translated);
                }
            }
            return NotFound();
        }
    }
}
