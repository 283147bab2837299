/*
 * Serves a fixed set of application and tag configuration keys from the .NET Framework system
 * configuration, and returns NotFound for every other key. For a listed key it tries the key's
 * Common dialect spellings first, then its LegacySystemConfiguration spellings, and returns the
 * first non-empty value, tagged with the dialect entry that matched.
 */
using System.Linq;
using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Internals.ValueProviders;
using DalteNo.Logs;

namespace LanlaTraNetFramework.Configurations
{
    public class SystemConfigurationValueProvider : ValueProvider
    {
        private readonly SystemConfigurationValueSource localConfigValueSource;

        public SystemConfigurationValueProvider(SystemConfigurationValueSource source) : base(source)
        {
            localConfigValueSource = source;
        }

        public override int Order => 20;

        public override string FriendlyName => "netframework-system-configuration";

        public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
        {
            // The switch matches OriginalKey exactly and is case-sensitive. A key missing from
            // this list never reaches the value source, even when app settings hold it.
            switch (request.OriginalKey)
            {
                case "application.name":
                case "application.group":
                case "application.version":
                case "application.code":
                case "application.session_id":
                case "application.session_metadata":
                case "application.tags":
                case "assess.tags":
                case "inventory.tags":
                    // Intentional Pass-Through
                    return HandleNetFrameworkSpecificRequest(request);
            }

            return NotFound();
        }

        private ConfigurationResponse HandleNetFrameworkSpecificRequest(ConfigurationRequest request)
        {
            // Concat keeps Common entries ahead of legacy ones, so if both spellings are set, the
            // Common one wins and later entries are not read.
            foreach (var tdialect in request.GetDialect(KeyDialect.Common).Concat(request.GetDialect(KeyDialect.LegacySystemConfiguration)))
            {

                if (localConfigValueSource.TryGetValue(tdialect.Key, out string value))
                {
                    return Handled(value, tdialect);
                }
            }
            return NotFound();
        }

    }
}
