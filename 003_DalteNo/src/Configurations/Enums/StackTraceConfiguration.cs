/*
 * Names three levels of stack-trace capture; implicit values 0, 1 and 2 follow declaration order.
 */
namespace DalteNo.Configurations.Enums
{
    public enum StackTraceConfiguration
    {
        All,
        Some,
        None,
    }
}
