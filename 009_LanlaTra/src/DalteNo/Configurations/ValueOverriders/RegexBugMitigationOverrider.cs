using DalteNo.Configurations;
using DalteNo.Configurations.Models;
using DalteNo.Configurations.ValueOverriders;
using DalteNo.Configurations.ValueProviders;
using System.Runtime.Versioning;

namespace DalteNo.Configurations.ValueOverriders
{
    /// <summary>
    /// Due to regex issues we have made a control to disable their use,
    /// but only if the app requests it from the DefaultValueProvider
    /// or the SensorConfigValueProvider, 
    /// and not if they have configured it from the config yaml.
    /// </summary>
    public class RegexBugMitigationOverrider : IValueOverrider
    {
        private readonly ILanlaTraRuntime _runtime;

        public RegexBugMitigationOverrider(ILanlaTraRuntime runtime)
        {
            _runtime = runtime;
        }

        /// <summary>
        /// Acts only on responses from defaults or the cache, so a value from the environment, the
        /// file or the server is kept as given.
        /// </summary>
        public void ApplyOverrides(ConfigurationRequest request, ConfigurationResponse response)
        {
            // Apply this only when the setting is requested
            // and it is routed from the DefaultValueProvider or the SensorConfigValueProvider
            // and we are in CLR 2.X
            if (request.OriginalKey == "agent.dotnet.enable_framework_regex_bug_mitigations" 
                && (response.Handler == typeof(DefaultValueProvider)
                    || response.Handler == typeof(SensorConfigValueProvider)) 
                && _runtime.IsClr2)
            {
                // This forces the flag to "true" on CLR 2 whatever the default or cached value
                // was.
                response.Value = "true";
            }
        }
    }
}
