using System.Linq;
using DalteNo.Configurations.Models;
using DalteNo.Configurations.ValueSources;

namespace DalteNo.Configurations.ValueProviders
{
    /// <summary>
    /// Used to Parse values from config file <inheritdoc cref="IFileConfigValueSource"/>
    /// </summary>
    public class FileConfigValueProvider : ValueProvider
    {
        private readonly IFileConfigValueSource _source;

        /// <summary>
        /// The precedence order value for this provider.
        /// Precedence is determined by a for loop across providers in ConfigurationManager.
        /// I.E. order 10 has precedence over order 20.
        /// </summary>
        public override int Order => 30;

        /// <summary>
        /// The concrete name of the ValueProvider for friendly error messages.
        /// Return nameof(YourClass).
        /// </summary>
        public override string FriendlyName => "yaml-config";

        public FileConfigValueProvider(IFileConfigValueSource source) : base(source)
        {
            _source = source;
        }

        /// <summary>
        /// Look into the configuration file to fetch an override
        /// </summary>
        /// <param name="request">The TranslatedRequest to handle</param>
        /// <returns>ConfigurationResponse determining what was resolved on this provider</returns>
        public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
        {
            // Common keys are tried before legacy keys, so when a file sets both, the common one
            // wins.
            foreach (var translated in request.GetDialect(KeyDialect.Common).Concat(request.GetDialect(KeyDialect.LegacyCommon)))
            {
                // Unlike the environment provider, an empty value from the file counts as handled.
                if (_source.TryGetValue(translated.Key, out string value))
                {
                    return Handled(value, translated);
                }
            }
            return NotFound();
        }
    }
}
