/*
 * Declares a disposable holder of default performance tags as a read-only map, with a flag for
 * whether they are cached.
 */
using System;
using System.Collections.Generic;

namespace LanlaTra.Telemetry.Performance
{
    public interface IPerformanceTagContainer : IDisposable
    {
        bool AreTagsCached { get; }

        IReadOnlyDictionary<string, string> GetDefaultTags();
    }
}
