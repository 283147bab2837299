using DalteNo.Configurations.Models;
using DalteNo.Configurations.ValueSources;

namespace DalteNo.Configurations.ValueProviders
{
    /// <summary>
    /// Returns the default value of the requested setting.
    /// </summary>
    public class DefaultValueProvider : ValueProvider
    {
        private readonly DefaultValueSource _source;

        public DefaultValueProvider(DefaultValueSource source)
            : base(source)
        {
            this._source = source;
        }

        /// <summary>
        /// The highest Order of the providers here, so defaults apply only when nothing else
        /// answers.
        /// </summary>
        public override int Order => 1000;
        public override string FriendlyName => "defaults";

        /// <summary>
        /// Return the provider's current, provided value of the requested setting (if exists).
        /// </summary>
        /// <param name="request">The request parameters.</param>
        /// <returns>The result of the lookup.</returns>
        public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
        {
            // Only the common key spelling is tried; the first spelling found wins.
            foreach (var translatedDialect in request.GetDialect(KeyDialect.Common))
            {
                if (_source.TryGetValue(translatedDialect.Key, out var value))
                {
                    return Handled(value, translatedDialect);
                }
            }

            return NotFound();
        }
    }
}
