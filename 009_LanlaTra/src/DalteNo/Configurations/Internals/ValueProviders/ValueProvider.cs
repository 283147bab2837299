using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Internals.ValueSources;

namespace DalteNo.Configurations.Internals.ValueProviders
{
    /// <summary>
    /// Defines a component that extracts a proposed value from a request and source
    /// </summary>
    public abstract class ValueProvider : IValueProvider
    {
        private readonly IValueSource source;

        public abstract int Order { get; }
        public abstract string FriendlyName { get; }

        public abstract ConfigurationResponse HandleRequest(ConfigurationRequest request);
        public IValueSource Source => source;

        protected ValueProvider() { }
        protected ValueProvider(IValueSource source)
        {
            this.source = source;
        }

        /// <summary>
        /// Records which provider type answered, along with the dialect and the translated key that
        /// matched, so a resolved value can be traced back to its source.
        /// </summary>
        protected ConfigurationResponse Handled(string value, TranslatedDialect translatedDialect)
        {
            return new ConfigurationResponse()
            {
                Handler = GetType(),
                Handled = true,
                Value = value,
                Dialect = translatedDialect.Dialect,
                SourceTranslation = translatedDialect.Key,
            };
        }

        /// <summary>
        /// The Handler is set on misses as well, so a failed lookup still shows which provider was
        /// asked.
        /// </summary>
        protected ConfigurationResponse NotFound()
        {
            return new ConfigurationResponse()
            {
                Handler = GetType(),
                Handled = false,
                Value = null,
                Dialect = null,
            };
        }
    }
}
