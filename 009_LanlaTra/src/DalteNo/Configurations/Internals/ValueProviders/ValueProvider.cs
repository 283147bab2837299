using System.Collections.Generic;
using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Internals.ValueSources;

namespace DalteNo.Configurations.Internals.ValueProviders
{
    /// <summary>
    /// Defines a component that extracts a proposed value from a request and source
    /// </summary>
    public abstract class ValueProvider : IValueProvider
    {
        public abstract int Order { get; }
        public abstract string FriendlyName { get; }

        /// <summary>
        /// Where this provider's values come from, such as a file path; null when there is nothing
        /// to add to its name.
        /// </summary>
        public virtual string FriendlyMetadata => null;

        public abstract ConfigurationResponse HandleRequest(ConfigurationRequest request);

        /// <summary>
        /// Adds the values this provider holds for the given keys to the effective configuration
        /// report; a provider with nothing to report adds nothing.
        /// </summary>
        public virtual void PopulateEffectiveConfig(EffectiveConfigData effectiveConfig, IEnumerable<string> keys) { }
        public IValueSource Source { get; protected set; }

        protected ValueProvider() { }
        protected ValueProvider(IValueSource source)
        {
            Source = source;
        }

        /// <summary>
        /// Records which provider type answered, along with the dialect and the translated key that
        /// matched, so a resolved value can be traced back to its source.
        /// </summary>
        protected ConfigurationResponse Handled(string value, TranslatedDialect translatedDialect)
        {
            return Handled(value, translatedDialect, FriendlyMetadata);
        }

        protected ConfigurationResponse Handled(string value, TranslatedDialect translatedDialect, string friendlyMetadata)
        {
            return new ConfigurationResponse(true, value, GetType(), translatedDialect.Key, translatedDialect.Dialect, friendlyMetadata);
        }

        /// <summary>
        /// The Handler is set on misses as well, so a failed lookup still shows which provider was
        /// asked.
        /// </summary>
        protected ConfigurationResponse NotFound()
        {
            return new ConfigurationResponse(false, null, GetType(), null, null, null);
        }
    }
}
