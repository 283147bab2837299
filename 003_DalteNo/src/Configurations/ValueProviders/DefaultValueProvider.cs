using DalteNo.Configurations.Models;
using DalteNo.Configurations.ValueSources;

namespace DalteNo.Configurations.ValueProviders
{
    /// <summary>
    /// Its order of 1000 makes it the last fallback, after every other provider.
    /// </summary>
    public class DefaultValueProvider : ValueProvider
    {
        /// <summary>
        /// The precedence order value for this provider.
        /// Precedence is determined by a for loop across providers in ConfigurationManager.
        /// I.E. order 10 has precedence over order 20.
        /// </summary>
        public override int Order => 1000;

        /// <summary>
        /// The concrete name of the ValueProvider for friendly error messages.
        /// Return nameof(YourClass).
        /// </summary>
        public override string FriendlyName => "defaults";

        private readonly DefaultValueSource _defaultSource;

        public DefaultValueProvider(DefaultValueSource source) : base(source)
        {
            _defaultSource = source;
        }

        /// <summary>
        /// Looks up the requested key in the default values.
        /// </summary>
        public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
        {
            // Any hard coded value should be found here.
            foreach (var translated in request.GetDialect(KeyDialect.Common))
            {
                // Only the Common dialect is checked here; legacy key spellings are never looked
                // up in the defaults.
                if (_defaultSource.TryGetValue(translated.Key, out string value))
                {
                    return Handled(value, translated);
                }

            }
            return NotFound();
        }

    }
}
