/*
 * Selects which mode an exclusion check applies to: Assess or Protect.
 */
namespace LanlaTra.Sensors.Exclusions
{
    public enum ExclusionMode
    {
        Assess,
        Protect
    }
}
