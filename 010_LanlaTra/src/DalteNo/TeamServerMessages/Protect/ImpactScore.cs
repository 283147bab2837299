/*
 * Impact levels from NONE at 0 up to CRITICAL at 4, higher meaning worse.
 */
namespace DalteNo.TeamServerMessages.Protect
{
    public enum ImpactScore
    {
        NONE = 0,
        LOW = 1,
        MEDIUM = 2,
        HIGH = 3,
        CRITICAL = 4
    }
}
