/*
 * Stack trace capture levels. ConfigUtil treats only Minimal as turning capture off.
 */
namespace DalteNo.CommonConfig.Enums
{
    public enum StackTraceConfiguration
    {
        Full,
        Limited,
        Minimal
    }
}
