/*
 * States of legacy XML settings; Unknown is the enum's default value.
 */
namespace LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors
{
    public enum LegacyXmlSettingsState
    {
        Unknown,
        Active,
        Disabled
    }
}
