/*
 * Answers configuration requests for nine fixed keys by reading the application's configuration
 * settings through SystemConfigurationValueSource. HandleRequest filters on the request's original
 * key; any other key gets NotFound without the source being read. For a listed key, HandleUnder
 * tries each YAML-form translation of the key, then each environment-variable form, and the first
 * form for which the source holds a non-empty value wins.
 */
using DalteNo.Configurations;
using DalteNo.Configurations.Models;
using DalteNo.Configurations.ValueProviders;
using DalteNo.Configurations.ValueSources;
using System.Linq;

namespace LanlaTraNetFramework.Configurations
{
    /// <summary>
    /// Provides values for a fixed set of keys from the application's configuration settings,
    /// looked up by their YAML and environment variable forms.
    /// </summary>
    public class SystemConfigurationValueProvider : ValueProvider
    {
        /// <summary>
        /// Held with its concrete type so HandleUnder can call TryGetValue on it.
        /// </summary>
        private readonly SystemConfigurationValueSource source;

        public override int Order => 20;

        public override string FriendlyName => "netframework-system-configuration";

        public SystemConfigurationValueProvider(SystemConfigurationValueSource source) : base(source)
        {
            this.source = source;
        }

        public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
        {
            switch (request.OriginalKey)
            {
                case "assess.tags":
                case "inventory.tags":
                case "application.group":
                case "application.name":
                case "application.version":
                case "application.code":
                case "application.tags":
                case "application.session_id":
                case "application.session_metadata":
                    return HandleUnder(request);

                default:
                    return NotFound();
            }
        }

        private ConfigurationResponse HandleUnder(ConfigurationRequest request)
        {
            // Concat keeps the order, so every YAML form is tried before any ENV form; if both a
            // YAML and an ENV form are set, the YAML value is returned.
            foreach (TranslatedDialect translated in request.GetDialect(KeyDialect.Yaml).Concat(request.GetDialect(KeyDialect.ENV)))
            {
                if (source.TryGetValue(translated.Key, out string value))
                {
                    // The matching translation is passed along with the value.
                    return Handled(value, translated);
                }
            }

            // Also reached when the request yields no translations at all for either dialect.
            return NotFound();
        }
    }
}
