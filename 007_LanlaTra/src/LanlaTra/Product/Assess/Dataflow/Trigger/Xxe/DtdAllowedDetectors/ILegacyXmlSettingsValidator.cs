/*
 * Contract that reports the current legacy XML settings state.
 */
namespace LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors
{
    public interface ILegacyXmlSettingsValidator
    {
        LegacyXmlSettingsState GetLegacyXmlSettingsState();
    }
}
