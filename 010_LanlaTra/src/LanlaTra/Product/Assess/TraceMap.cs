namespace LanlaTra.Product.Assess
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using LanlaTra.Model.Trace;
    using LanlaTra.Utilities;

	/// <summary>
	/// Entries are held weakly and keyed by reference identity, so overridden Equals or GetHashCode
	/// on a key has no effect and an entry goes away with its key.
	/// </summary>
	public class TraceMap : ITraceMap
    {
        /// <summary>
        /// This enables the various faux-hashmap concurrent dictionaries which get the exact object instance of what they have taint for.
        /// This helps with object.GetHashCode() collisions or object.Equals() overrides from .NET Framework.
        /// </summary>
        private readonly ConditionalWeakTable<object, AssessTrace> _traceMap;
        private readonly ILoggingExtensions _extensions;

        public TraceMap(ILoggingExtensions extensions)
        {
            _traceMap = new ConditionalWeakTable<object, AssessTrace>();
            _extensions = extensions;
        }

        public void Add(object key, AssessTrace trace)
        {
            try
            {
                // ConditionalWeakTable.Add throws ArgumentException when the key is already
                // present; in that case the existing trace is kept and nothing is logged.
                _traceMap.Add(key, trace);
                _extensions.LogTrace(trace);
            }
            catch (ArgumentException)
            {
                // This horrid try-catch is intentional. CWTs offer no "TryAdd" functionality nor switches to turn off exception throwing.
                return;
            }
        }

        /// <summary>
        /// Add or update a AssessTrace into the _traceMap. This method can throw exceptions.
        /// The concurrency characteristics are untested, but it appears ConditionalWeakTable handles them.
        /// </summary>
        public void AddOrReplace(object key, AssessTrace trace)
        {
            // get existing or add the given trace if none present
            var result = _traceMap.GetValue(key, (t) => trace);
            // the given trace was added, nothing else to do
            if (result == trace)
            {
                // Reference equality shows that the factory ran and stored this trace, so no
                // replacement is needed.
                return;
            }
            // needs to be replaced
            if (Remove(key))
            {
                // A Remove and Add pair is not atomic. If another thread removes the key between
                // them, Remove returns false and the new trace is not stored.
                Add(key, trace);
            }
        }

        public bool Remove(object key)
        {
            return _traceMap.Remove(key);
        }

        public bool IsTracked(object key)
        {
            return TryGetValue(key, out _);
        }

        /// <summary>
        /// A null key is never tracked (the weak table would throw on it).
        /// </summary>
        public bool TryGetValue(object key, out AssessTrace trace)
        {
            trace = null;
            return key != null && _traceMap.TryGetValue(key, out trace);
        }

        public bool TryGetValue(long intPinKey, out AssessTrace trace)
        {
            throw new NotImplementedException("TraceMap received unexpected call to unimplemented method: TryGetValue(long)");
        }

        public bool TryGetBackingArray(long intPinKey, out Array backingArray, out int startIndex, out int length)
        {
            throw new NotImplementedException("TraceMap received unexpected call to unimplemented method: TryGetBackingArray()");
        }

        /// <summary>
        /// Nothing is released here because the weak table frees entries once their keys are
        /// collected.
        /// </summary>
        public void ClearResources()
        {
            // for ConditionalWeakTable case this method does nothing
        }

        public bool IsIntPinTracked(long intPinKey)
        {
            throw new NotImplementedException("TraceMap received unexpected call to unimplemented method: IsIntPinTracked()");
        }

		public bool IsSpanRootTracked(Tuple<long, int, int> spanRootKey)
		{
            throw new NotImplementedException("TraceMap received unexpected call to unimplemented method: IsSpanRootTracked()");
		}

		public void AddSpanTrackedBacking(long intPinKey, Array backingArray, int startIndex, int length)
		{
            throw new NotImplementedException("TraceMap received unexpected call to unimplemented method: AddSpanTrackedBacking()");
		}
    }
}
