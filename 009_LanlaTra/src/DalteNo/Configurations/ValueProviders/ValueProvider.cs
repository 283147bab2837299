/*
 * Abstract base for the configuration providers. Each subclass supplies Order, FriendlyName and
 * HandleRequest, and builds its answers through Handled or NotFound, so every response carries the
 * concrete provider type; overriders such as RegexBugMitigationOverrider compare that type against
 * typeof(DefaultValueProvider).
 */
using DalteNo.Configurations.Models;
using DalteNo.Configurations.ValueSources;
using System.Linq;

namespace DalteNo.Configurations.ValueProviders
{
    /// <summary>
    /// Base level value provider which makes the assumption that it has 
    /// the capability to output valid responses from any key as a string or int.
    /// </summary>
    public abstract class ValueProvider : IValueProvider
    {
        private readonly IValueSource _source;

        /// <summary>
        /// Used by providers with no backing source, such as EnvironmentValueProvider and
        /// TeamServerValueProvider; Source then returns null.
        /// </summary>
        protected ValueProvider()
        {
        }

        protected ValueProvider(IValueSource source)
        {
            this._source = source;
        }

        public DalteNo.Configurations.ValueSources.IValueSource Source { get => _source; }

        public abstract int Order { get; }
        public abstract string FriendlyName { get; }
        public abstract ConfigurationResponse HandleRequest(ConfigurationRequest request);


        /// <summary>
        /// GetType() yields the runtime subclass, not ValueProvider. SourceTranslation records
        /// which translated spelling of the key matched.
        /// </summary>
        protected ConfigurationResponse Handled(string value, TranslatedDialect translatedDialect)
        {
            return new ConfigurationResponse()
            {
                Handler = GetType(),
                Handled = true,
                Value = value,
                Dialect = translatedDialect.Dialect,
                SourceTranslation = translatedDialect.Key
            };
        }

        protected ConfigurationResponse NotFound()
        {
            return new ConfigurationResponse()
            {
                Handler = GetType(),
                Handled = false,
                Value = null,
                Dialect = null
            };
        }
    }
}
