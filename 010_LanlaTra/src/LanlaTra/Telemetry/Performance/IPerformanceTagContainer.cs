/*
 * Disposable holder of default performance tags, with a flag for whether they are cached.
 */
using System;
using System.Collections.Generic;

namespace LanlaTra.Telemetry.Performance
{
    public interface IPerformanceTagContainer : IDisposable
    {
        IReadOnlyDictionary<string, string> GetDefaultTags();
        bool AreTagsCached { get; }
    }
}
