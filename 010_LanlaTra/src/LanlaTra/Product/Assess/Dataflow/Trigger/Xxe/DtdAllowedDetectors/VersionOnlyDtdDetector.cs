using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors
{
    /// <summary>
    /// For calls that read with the runtime's default XmlResolver: DTDs are resolved exactly where
    /// the legacy XML settings are active (before .NET Framework 4.5.2), whatever the call's arguments.
    /// </summary>
    public class VersionOnlyDtdDetector : IDtdAllowedDetector
    {
        private readonly ILegacyXmlSettingsValidator _legacyXmlSettingsValidator;

        public VersionOnlyDtdDetector(ILegacyXmlSettingsValidator legacyXmlSettingsValidator)
        {
            _legacyXmlSettingsValidator = legacyXmlSettingsValidator;
        }

        public bool IsXxeAllowed(ref DataflowContext context) =>
            _legacyXmlSettingsValidator.GetLegacyXmlSettingsState() == LegacyXmlSettingsState.Active;
    }
}
