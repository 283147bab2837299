using System.Linq;
using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.ValueSources;
using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Internals.ValueProviders;

namespace DalteNo.Configurations.ValueProviders
{
    /// <summary> A value provider representing configurations from classic .NET App.config files </summary>
    public class AppConfigValueProvider : ValueProvider
    {
        private readonly AppConfigValueSource _source;

        /// <summary>
        /// Providers with a lower Order are preferred, so a value of 35 ranks below the YAML
        /// providers.
        /// </summary>
        public override int Order => 35; // Favor *.yaml over App.config

        public override string FriendlyName => "netframework-app-config";

        public AppConfigValueProvider(AppConfigValueSource source) : base(source)
        {
            _source = source;
        }

        /// <summary> Handle the <see cref="HandleRequest"/> request </summary>
        public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
        {
            // Dialects are tried in this order, and the first key with a non-empty value wins.
            // Common keys therefore override the legacy spellings.
            var translatedDialects = request.GetDialect(KeyDialect.Common)
                .Concat(request.GetDialect(KeyDialect.LegacyCommon))
                .Concat(request.GetDialect(KeyDialect.LegacyAppConfig));

            foreach (var translatedDialect in translatedDialects)
            {
                if (_source.TryGetValue(translatedDialect.Key, out string value))
                {
                    // The translated key that matched is passed along so the response can report
                    // which spelling was used.
                    return Handled(value, translatedDialect);
                }
            }

            return NotFound();
        }
    }
}
