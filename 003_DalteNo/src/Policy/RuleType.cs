/*
 * Rule categories; None comes first, so it is zero and the default.
 */
namespace DalteNo.Policy
{
    public enum RuleType
    {
        None,
        Assessment,
        Inventory,
        Protect
    }
}
