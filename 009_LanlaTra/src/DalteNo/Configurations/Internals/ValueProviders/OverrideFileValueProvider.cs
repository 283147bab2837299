/*
 * Answers requests from the override-file source, returning the value of the first Common-dialect
 * key it holds. Its Order of 0 is the smallest among the providers shown.
 */
using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Internals.ValueSources;

namespace DalteNo.Configurations.Internals.ValueProviders
{
    public class OverrideFileValueProvider : ValueProvider
    {
        private readonly IOverrideFileValueSource source;

        public override int Order => 0;
        public override string FriendlyName => "override-file";

        public OverrideFileValueProvider(IOverrideFileValueSource source) : base(source)
        {
            this.source = source;
        }

        public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
        {
            foreach (var reqKey in request.GetDialect(KeyDialect.Common))
            {
                // Any value found counts as handled, even an empty one.
                if (source.TryGetValue(reqKey.Key, out var value))
                {
                    return Handled(value, reqKey);
                }
            }

            return NotFound();
        }
    }
}
