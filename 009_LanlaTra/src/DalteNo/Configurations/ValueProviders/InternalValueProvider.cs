using DalteNo.Configurations.Models;
using DalteNo.Configurations.ValueSources;

namespace DalteNo.Configurations.ValueProviders
{
    /// <summary>
    /// Returns a value known only by the agent, e.g. local key names that shouldn't be configured
    /// on the server.
    /// </summary>
    public class InternalValueProvider : ValueProvider
    {
        private readonly InternalConfigValueSource _source;

        /// <summary>
        /// Order 60 places internal values after environment, file and server values and before
        /// defaults.
        /// </summary>
        public override int Order => 60;
        public override string FriendlyName => "internal";

        public InternalValueProvider(InternalConfigValueSource source) : base(source)
        {
            this._source = source;
        }

        /// <summary>
        /// Return the provider's current, provided value of the requested setting (if exists).
        /// </summary>
        /// <param name="request">The request parameters.</param>
        /// <returns>The result of the lookup.</returns>
        public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
        {
            foreach (var translatedDialect in request.GetDialect(KeyDialect.Common))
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
