/*
 * Rule categories; None comes first and is therefore the default value.
 */
namespace LanlaTra.Instrumentation.Policy
{
    public enum RuleType
    {
        None,
        Assessment,
        Inventory,
        Protect
    }
}
