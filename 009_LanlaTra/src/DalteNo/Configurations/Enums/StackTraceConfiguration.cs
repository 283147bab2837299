/*
 * Stack trace capture setting of All, Some or None, with All as zero.
 */
namespace DalteNo.Configurations.Enums
{
    public enum StackTraceConfiguration
    {
        All = 0,
        Some,
        None
    }
}
