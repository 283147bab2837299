using DalteNo.Configurations.Models;
using DalteNo.Configurations.ValueSources;

namespace DalteNo.Configurations.ValueProviders
{
    /// <summary>
    /// Its order of 60 sits below server values and above the defaults.
    /// </summary>
    public class InternalValueProvider : ValueProvider
    {
        private readonly InternalConfigValueSource _source;

        /// <summary>
        /// The precedence order value for this provider.
        /// Precedence is determined by a for loop across providers in ConfigurationManager.
        /// I.E. order 10 has precedence over order 20.
        /// </summary>
        public override int Order => 60;

        /// <summary>
        /// The concrete name of the ValueProvider for friendly error messages.
        /// Return nameof(YourClass).
        /// </summary>
        public override string FriendlyName => "internal";

        public InternalValueProvider(InternalConfigValueSource source) : base(source)
        {
            _source = source;
        }

        /// <summary>
        /// Looks up the requested key in the internal values.
        /// </summary>
        public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
        {
            // Only the Common dialect is checked here.
            foreach (var translated in request.GetDialect(KeyDialect.Common))
            {
                if (_source.TryGetValue(translated.Key, out string value))
                {
                    return Handled(value, translated);
                }
            }
            return NotFound();
        }
    }
}
