/*
 * Input size buckets. The values grow tenfold from 100, and ENORMOUS is int.MaxValue.
 */
namespace LanlaTra.Telemetry.Performance
{
    public enum InputSize
    {
        NORMAL = 100,
        LARGE = 1000,
        XLARGE = 10000,
        XXLARGE = 100000,
        ENORMOUS = int.MaxValue,
    }
}
