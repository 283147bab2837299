/*
 * Records a pair of counts: the number of sources and the number of propagations.
 */
namespace LanlaTra.Telemetry.Assess
{
    public interface IEventLimitTracker
    {
        void Track(int sourceCount, int propagationCount);
    }
}
