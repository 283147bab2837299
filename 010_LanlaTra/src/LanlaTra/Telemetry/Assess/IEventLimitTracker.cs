/*
 * Records counts of sources and propagations for Assess telemetry.
 */
namespace LanlaTra.Telemetry.Assess
{
    public interface IEventLimitTracker
    {
        void Track(int sourceCount, int propagationCount);
    }
}
