/*
 * Exposes a ConcurrentQueue of findings and an Initialize method for setup.
 */
using LanlaTra.Model.Trace;
using System.Collections.Concurrent;

namespace LanlaTra.Assess
{
    public interface IBackgroundFindingsManager
    {
        ConcurrentQueue<FindingSensors> Findings { get; }
        void Initialize();
    }
}
