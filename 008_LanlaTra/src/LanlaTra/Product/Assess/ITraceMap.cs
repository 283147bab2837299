using System;
using System.Diagnostics.CodeAnalysis;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess
{
    /// <summary>
    /// Maps tracked objects to their AssessTrace; IntPin (long) and SpanRoot keys have dedicated
    /// lookups that scan only those entries.
    /// </summary>
    public interface ITraceMap
    {
        /// <summary>
        /// Use AddOrReplace when the key may already map to a trace.
        /// </summary>
        void Add(object key, AssessTrace trace);

        void AddOrReplace(object key, AssessTrace trace);

        bool IsTracked(object key);

        /// <summary>
        /// Returns false when the key was not tracked.
        /// </summary>
        bool Remove(object key);

        /// <summary>
        /// Returns false when the key is untracked; trace is non-null only on true.
        /// </summary>
        bool TryGetValue(object key, [NotNullWhen(true)] out AssessTrace? trace);

        void ClearResources();

        /// <summary>
        /// Checks if an intpin key is being tracked without updating the timestamp. Only scans IntPin values for perf.
        /// Runtime typed key is a long
        /// </summary>
        bool IsIntPinTracked(long intPinKey);

        /// <summary>
        /// Checks if a spanroot key is being tracked without updating the timestamp. Only scans SpanRoot values for perf.
        /// Runtime typed key is a Tuple<long, int, int>
        /// </summary>
        bool IsSpanRootTracked(Tuple<long, int, int> spanRootKey);

        /// <summary>
        /// Attempts to get the value by IntPin, setting last accessed time if item exists. Only scans IntPin values for perf.
        /// Runtime typed key is a long
        /// </summary>
        bool TryGetValue(long intPinKey, [NotNullWhen(true)] out AssessTrace? trace);

        /// <summary>
        /// Associates a backing array and details of where the array belongs in a large item with an IntPin key
        /// </summary>
        void AddSpanTrackedBacking(long intPinKey, Array backingArray, int startIndex, int length);

        /// <summary>
        /// Attempts to get a tracked array backing and details of where the array belongs. Only scans IntPin values for perf.
        /// </summary>
        bool TryGetBackingArray(long intPinKey, [NotNullWhen(true)] out Array? backingArray, out int startIndex, out int length);
    }
}
