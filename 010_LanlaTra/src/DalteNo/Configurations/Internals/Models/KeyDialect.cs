/*
 * Naming schemes a configuration key may be written in; Unknown is 0.
 */
namespace DalteNo.Configurations.Internals.Models
{
    public enum KeyDialect
    {
        Unknown = 0,
        Common = 1,
        LegacyCommon = 2,
        Environment = 3,
        SystemConfiguration = 4,
    }
}
