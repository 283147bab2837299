/*
 * Contract exposing a concurrent queue of findings, set up by Initialize.
 */
using System.Collections.Concurrent;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess
{
    public interface IBackgroundFindingsManager
    {
        void Initialize();
        ConcurrentQueue<FindingSensors> Findings { get; }
    }
}
