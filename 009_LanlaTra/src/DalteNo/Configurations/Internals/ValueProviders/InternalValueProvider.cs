/*
 * Answers requests from the internal config source, returning the value of the first
 * Common-dialect key it holds; its Order is 60.
 */
using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Internals.ValueSources;

namespace DalteNo.Configurations.Internals.ValueProviders
{
    public class InternalValueProvider : ValueProvider
    {
        private readonly InternalConfigValueSource source;

        public override int Order => 60;
        public override string FriendlyName => "internal";

        public InternalValueProvider(InternalConfigValueSource source) : base(source)
        {
            this.source = source;
        }

        public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
        {
            foreach (var reqKey in request.GetDialect(KeyDialect.Common))
            {
                // Any value found counts as handled, even an empty one, and the matching key and
                // dialect are recorded in the response.
                if (source.TryGetValue(reqKey.Key, out var value))
                {
                    return Handled(value, reqKey);
                }
            }

            return NotFound();
        }
    }
}
