using DalteNo.Configurations.Models;
using DalteNo.Configurations.ValueSources;

namespace DalteNo.Configurations.ValueProviders
{
    /// <summary>
    /// The common base for configuration lookups. Providers are queried in ascending Order, and the
    /// first Handled response ends the search.
    /// </summary>
    public abstract class ValueProvider : IValueProvider
    {
        /// <summary>
        /// The ValueSource of our providers. Each provider should have a source of values.
        /// Defaults source returns defaults.cs values, TeamServer source return the TS value blob (last value) via SensorConfiguration.
        /// </summary>
        private readonly IValueSource _source;

        /// <summary>
        /// The precedence order value for this provider.
        /// Precedence is determined by a for loop across providers in ConfigurationManager.
        /// I.E. order 10 has precedence over order 20.
        /// </summary>
        public abstract int Order { get; }

        /// <summary>
        /// The concrete name of the ValueProvider for friendly error messages.
        /// Return nameof(YourClass).
        /// </summary>
        public abstract string FriendlyName { get; }

        /// <summary>
        /// This method is called by the ConfigurationManager.
        /// </summary>
        /// <param name="request">The request we are trying to parse</param>
        /// <returns>ConfigurationResponse the object that ConfigurationManager expects back from the provider</returns>
        public abstract ConfigurationResponse HandleRequest(ConfigurationRequest request);

        /// <summary>
        /// Providers should have a backing value source, most do.
        /// </summary>
        public IValueSource Source => _source;

        /// <summary>
        /// Used by providers that have no backing store, in which case Source is null.
        /// </summary>
        protected ValueProvider()
        {
        }

        protected ValueProvider(IValueSource source)
        {
            _source = source;
        }

        /// <summary>
        /// Helper to reduce boilerplate code, in case something changes we only need to change it in the Base.
        /// This is the happy-path return state.
        /// </summary>
        /// <param name="value">The string value extracted from the provider</param>
        /// <param name="translatedDialect">The dialect translation that we used to fetch that value from the provider</param>
        /// <returns>A configuration response for a handled request</returns>
        protected ConfigurationResponse Handled(string value, TranslatedDialect translatedDialect)
        {
            // The Dialect and the translated key are recorded so that callers can tell which
            // spelling of the key matched.
            return new ConfigurationResponse()
            {
                Handler = GetType(),
                Handled = true,
                Value = value,
                Dialect = translatedDialect.Dialect,
                SourceTranslation = translatedDialect.Key
            };
        }

        /// <summary>
        /// Helper to reduce boilerplate code, in case something changes we only need to change it in the Base.
        /// This is the unhappy-path (but normal) return if we don't find our value.
        /// </summary>
        /// <returns>A configuration response for an unhandled request</returns>
        protected ConfigurationResponse NotFound()
        {
            // A null Dialect and a null Value mark the response as unhandled.
            return new ConfigurationResponse
            {
                Handler = GetType(),
                Handled = false,
                Value = null,
                Dialect = null
            };
        }
    }
}
