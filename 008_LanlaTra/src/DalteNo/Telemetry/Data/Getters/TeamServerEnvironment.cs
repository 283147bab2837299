/*
 * Team server environment kinds; Unknown is the default, and Error is a separate value.
 */
namespace DalteNo.Telemetry.Data.Getters
{
    public enum TeamServerEnvironment
    {
        Unknown,
        SaaSDefault,
        SaaSInternal,
        SaaSCe,
        SaaSCustom,
        Eop,
        Error
    }
}
