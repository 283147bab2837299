using DalteNo.Configurations.Models;
using DalteNo.Configurations.ValueSources;
using System.Linq;

namespace DalteNo.Configurations.ValueProviders
{
    /// <summary>
    /// Returns a valid value from the YAML file agent-config.yaml.
    /// </summary>
    public class FileConfigValueProvider : ValueProvider
    {
        private readonly IFileConfigValueSource _source;

        public FileConfigValueProvider(IFileConfigValueSource source)
            : base(source)
        {
            this._source = source;
        }

        public override int Order => 30;
        public override string FriendlyName => "yaml-config";

        /// <summary>
        /// Request a key from the value provider.
        /// </summary>
        /// <param name="request">The request parameters.</param>
        /// <returns>A response, handled if the source holds a value for the key.</returns>
        public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
        {
            // Common key names are tried before legacy names, so a file holding both returns the
            // common one.
            foreach (var translatedDialect in request.GetDialect(KeyDialect.Common)
                .Concat(request.GetDialect(KeyDialect.LegacyCommon)))
            {
                if (_source.TryGetValue(translatedDialect.Key, out string value))
                {
                    return Handled(value, translatedDialect);
                }
            }

            return NotFound();
        }
    }
}
