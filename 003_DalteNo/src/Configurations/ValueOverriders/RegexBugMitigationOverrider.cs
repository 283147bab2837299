using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.ValueProviders;
using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Internals.ValueOverriders;
using DalteNo.Configurations.Internals.ValueProviders;

namespace DalteNo.Configurations.ValueOverriders
{
    /// <summary>
    /// Forces the CLR 2 regex mitigation flag to "true" unless a higher-precedence source set it
    /// explicitly.
    /// </summary>
    public class RegexBugMitigationOverrider : IValueOverrider
    {
        private readonly ILanlaTraRuntime _runtime;

        public RegexBugMitigationOverrider(ILanlaTraRuntime runtime)
        {
            _runtime = runtime;
        }
        public void ApplyOverrides(ConfigurationRequest request, ConfigurationResponse response)
        {
            // On CLR 2 the mitigations are turned on, unless a value was set by a source other than
            // the defaults or the cached sensor values.
            if (request.OriginalKey == "agent.dotnet.enable_framework_regex_bug_mitigations" &&
                (response.Handler == typeof(DefaultValueProvider) || response.Handler == typeof(SensorConfigValueProvider)) &&
                _runtime.IsClr2)
            {
                // This also replaces an explicit "false" that came from the cached server values.
                response.Value = "true";
            }
        }
    }
}
