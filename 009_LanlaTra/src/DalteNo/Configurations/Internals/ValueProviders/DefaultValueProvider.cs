/*
 * Answers requests from the built-in defaults source, looking up each Common-dialect key in turn
 * and returning the first one found. Its Order of 1000 is the largest among the providers shown.
 */
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Configurations.Internals.Models;

namespace DalteNo.Configurations.Internals.ValueProviders
{
    public class DefaultValueProvider : ValueProvider
    {
        private readonly DefaultValueSource source;

        public override int Order => 1000;
        public override string FriendlyName => "defaults";

        public DefaultValueProvider(DefaultValueSource source) : base(source)
        {
            this.source = source;
        }

        public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
        {
            foreach (var reqKey in request.GetDialect(KeyDialect.Common))
            {
                // A key that is present counts as handled even when its value is empty, unlike the
                // YAML and cached-sensor providers.
                if (source.TryGetValue(reqKey.Key, out var value))
                {
                    return Handled(value, reqKey);
                }
            }

            return NotFound();
        }
    }
}
