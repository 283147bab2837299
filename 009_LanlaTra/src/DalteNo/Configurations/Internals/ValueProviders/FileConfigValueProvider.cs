/*
 * Answers requests from the YAML config file source, trying Common-dialect keys and then
 * LegacyCommon ones, and returning the first non-empty value.
 */
using System.Linq;

using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Internals.ValueSources;

namespace DalteNo.Configurations.Internals.ValueProviders
{
    public class FileConfigValueProvider : ValueProvider
    {
        private readonly IFileConfigValueSource source;

        public override int Order => 30;
        public override string FriendlyName => "yaml-config";

        public FileConfigValueProvider(IFileConfigValueSource source) : base(source)
        {
            this.source = source;
        }

        public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
        {
            // Because of the Concat order, a Common key beats its legacy spelling when both hold a
            // value.
            var potentialKeys = request.GetDialect(KeyDialect.Common)
                .Concat(request.GetDialect(KeyDialect.LegacyCommon));

            foreach (var reqKey in potentialKeys)
            {
                // A key that is present but holds an empty value is skipped, so a later key in the
                // list can still supply the value.
                if (source.TryGetValue(reqKey.Key, out var value) && !string.IsNullOrEmpty(value))
                {
                    return Handled(value, reqKey);
                }
            }

            return NotFound();
        }
    }
}
