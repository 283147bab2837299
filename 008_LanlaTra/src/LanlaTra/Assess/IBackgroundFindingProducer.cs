/*
 * Declares a producer whose Init receives the callback used to report findings.
 */
using LanlaTra.Model.Trace;
using System;
using System.Collections.Concurrent;

namespace LanlaTra.Assess
{
    public interface IBackgroundFindingProducer
    {
        void Init(Action<FindingSensors> reportFindingCallback);
    }
}
