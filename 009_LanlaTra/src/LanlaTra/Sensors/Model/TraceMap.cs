namespace LanlaTra.Sensors.Model
{
    using System;
    using System.Runtime.CompilerServices;

    using LanlaTra.Model.Trace;
    using LanlaTra.Utilities;

    /// <summary>
    /// Tightly wraps a <see cref="ConditionalWeakTable{TKey,TValue}"/> for <see cref="AssessTrace"/>s
    /// </summary>
    public class TraceMap : ITraceMap
    {
        /// <summary>
        /// The internal reference container
        /// </summary>
        private readonly ConditionalWeakTable<object, AssessTrace> traceMap;

        /// <summary>
        /// Used to log each trace that is newly added.
        /// </summary>
        private readonly ILoggingExtensions extensions;

        public TraceMap(ConditionalWeakTable<object, AssessTrace> traceMap, ILoggingExtensions extensions)
        {
            this.traceMap = traceMap;
            this.extensions = extensions;
        }

        /// <summary>
        /// Adds a trace to a map. If it exists, a new one will not be added.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="trace"></param>
        public void Add(object key, AssessTrace trace)
        {
            // ConditionalWeakTable.Add throws ArgumentException when the key already exists;
            // swallowing it keeps the first trace and skips logging for the duplicate.
            try
            {
                this.traceMap.Add(key, trace);
                this.extensions.LogTrace(trace);
            }
            catch (ArgumentException)
            {
            }
        }

        /// <summary>
        /// GetValue inserts the trace atomically when the key is absent. A different returned
        /// instance means another trace is already stored, and it is then swapped for the new one.
        /// </summary>
        public void AddOrReplace(object key, AssessTrace trace)
        {
            var thing = this.traceMap.GetValue(key, k => trace);
            if (thing != trace)
            {
                // If another thread removed the entry in between, Remove returns false and the new
                // trace is not added.
                var removed = this.Remove(key);
                if (removed)
                {
                    this.Add(key, trace);
                }
            }
        }

        /// <summary>
        /// Finds a trace, if present.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="trace"></param>
        /// <returns></returns>
        public bool TryGetValue(object key, out AssessTrace trace)
        {
            // ConditionalWeakTable throws on a null key, so a null key is reported as not found.
            if (key != null)
            {
                return this.traceMap.TryGetValue(key, out trace);
            }

            trace = null;
            return false;
        }

        /// <summary>
        /// Removes a trace from the map, if present. The value returned indicates whether it was found or not.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public bool Remove(object key)
        {
            return this.traceMap.Remove(key);
        }

        /// <summary>
        /// Determines if a given object is being tracked in this <see cref="TraceMap"/>.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public bool IsTracked(object key)
        {
            return TryGetValue(key, out _);
        }
    }
}
