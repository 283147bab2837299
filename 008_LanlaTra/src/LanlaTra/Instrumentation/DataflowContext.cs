/*
 * Carries the values of one intercepted call (return value, this object, parameters and metadata)
 * and resolves a DataPointer to one of them. The stack trace and the timestamp are captured on
 * first request and then reused. Because this is a struct, those cached values live only in the
 * copy that captured them.
 */
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model.Trace;
using System;
using System.Collections.Generic;

namespace LanlaTra.Instrumentation
{
    public struct DataflowContext
    {
        private long _timeUtcTicks;
        private IReadOnlyList<string> _stackTrace;

        public string RuleId { get; init; }

        public object ReturnObject { get; set; }

        public object[] ParamArray { get; set; }

        public object ThisObject { get; set; }

        public object Metadata { get; set; }

        public bool WasScopedOnCallback { get; set; }

        /// <summary>
        /// Uses "-1" as the rule id when none is given.
        /// </summary>
        public DataflowContext(object returnObject, object thisObject, object[] paramArray, object metadata) : this("-1", returnObject, thisObject, paramArray, metadata) { }

        public DataflowContext(string ruleId, object returnObject, object thisObject, object[] paramArray, object metadata)
        {
            RuleId = ruleId;
            ReturnObject = returnObject;
            // A null parameter array becomes an empty one here, but the setter can still store
            // null later.
            ParamArray = paramArray ?? Array.Empty<object>();
            ThisObject = thisObject;
            Metadata = metadata;
            WasScopedOnCallback = false;

            _stackTrace = null;
            _timeUtcTicks = 0;
        }

        public IReadOnlyList<string> GetStackTrace(IStackTraceCache stackTraceCache)
        {
            // Only the first call asks the cache. Later calls return the stored list, even if a
            // different cache is passed.
            return _stackTrace ??= stackTraceCache.GetStackTrace();
        }

        public long TimeUtcTicks
        {
            get
            {
                // Zero marks "not yet read", so the first access fixes the time and every later
                // access on this copy returns that same value.
                return _timeUtcTicks == 0
                    ? (_timeUtcTicks = DateTime.UtcNow.Ticks)
                    : _timeUtcTicks;
            }
        }

        public object GetSpecifiedObject(DataPointer pointer)
        {
            if (pointer == null)
                return null;

            switch (pointer.Type)
            {
                case DataPointerType.Return:
                    return ReturnObject;
                case DataPointerType.ThisObject:
                    return ThisObject;
                // An index past the end yields null rather than throwing, e.g. P3 against two
                // parameters gives null. A null array also gives null.
                case DataPointerType.Parameter:
                    return ParamArray != null
                        ? (pointer.ParameterIndex >= ParamArray.Length // Framework may give us strange assemblies- should not throw error
                            ? null
                            : ParamArray[pointer.ParameterIndex])
                        : null;
                default:
                    return null;
            }
        }
    }
}
