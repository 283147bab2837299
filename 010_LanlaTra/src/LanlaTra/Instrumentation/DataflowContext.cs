using System;
using System.Collections.Generic;
using LanlaTra.Model.Trace;

namespace LanlaTra.Instrumentation
{
    /// <summary>
    /// A possibly over-engineered collection of coupled access to both managed
    /// and unmanaged datapoints. This data is used in DataflowCallbacks, CacheCheckFactories, 
    /// DataflowDataGraphs. Ideally this would only be a managed type but because we access
    /// through an intermediate window, this structure mainatins clean access of all datapoints.
    /// </summary>
    public struct DataflowContext
    {
        public string RuleId { get; init; }
        public object ReturnObject { get; set; }
        public object[] ParamArray { get; set; }
        public object ThisObject { get; set; }
        public object Metadata { get; set; }

        private long _timeUtcTicks;

        public bool WasScopedOnCallback { get; set; }

        /// <summary>
        /// AKA Instrumented Stack Trace
        /// This field is lazily loaded. If another application is not using the 
        /// contents of this field, it will be lazily generated. This is because 
        /// generating a stacktrace is a rather long operation (1ms) and if we know
        /// that the DataflowContext does not need it, we can save the CPU.
        /// This is a useful pattern we should keep in mind and we should ensure
        /// we place stacktrace generation should be done lazily outside all tight 
        /// hot loops. (Like in creation of this structure.) But we can't know if it's going 
        /// to be used until things like the job has been created so this way, it will only 
        /// ever be generated once and only if needed. 
        /// </summary>
        private IReadOnlyList<string> _stackTrace;

        /// <summary>
        /// Contexts built without a rule id get "-1" as their RuleId.
        /// </summary>
        public DataflowContext(object returnObject, object thisObject, object[] paramArray, object metadata)
            : this("-1", returnObject, thisObject, paramArray, metadata)
        {
        }

        public DataflowContext(string ruleId, object returnObject, object thisObject, object[] paramArray, object metadata)
        {
            RuleId = ruleId;
            ReturnObject = returnObject;
            // A null parameter array is replaced with an empty one, so ParamArray is non-null
            // after construction unless later set to null through its setter.
            ParamArray = paramArray ?? Array.Empty<object>();            
            ThisObject = thisObject;
            Metadata = metadata;
            WasScopedOnCallback = false;

            this._stackTrace = null;
            this._timeUtcTicks = 0;

        }

        /// <summary>
        /// Returns the stacktrace cached for the context.
        /// </summary>
        public IReadOnlyList<string> GetStackTrace(IStackTraceCache stackTraceCache)
        {
            // "this" isn't needed - but for clarity 
            // Hot Loop code 
            return this._stackTrace ?? (_stackTrace = stackTraceCache.GetStackTrace());
        }

        /// <summary>
        /// Returns the global universal time as an int64 in ticks that represents this 
        /// dataflow context.
        /// </summary>
        public long TimeUtcTicks
        {
            get
            {
                // Zero marks "not yet stamped": the first read fixes the time and later reads
                // return the same value. Because this is a struct, a copy read before stamping
                // gets its own time on first read.
                if (_timeUtcTicks == 0)
                {
                    _timeUtcTicks = DateTime.UtcNow.Ticks;
                }
                return _timeUtcTicks;
            }
        }

        /// <summary>
        /// Returns the object from pointer. Supports the Return, ThisObject, and Parameter types.
        /// Will return null if the pointer is null or unrecognized.
        /// </summary>
        /// <param name="pointer">Pointer into this dataflow context for the object requested. Null or unrecognized pointers 
        ///  will result in returning null.</param>
        /// <returns>An object at the particular data pointer location or null</returns>
        public object GetSpecifiedObject(DataPointer pointer)
        {
            
            if (pointer != null)
            {
                switch (pointer.Type)
                {
                    case DataPointerType.Return:
                        return ReturnObject;
                    case DataPointerType.ThisObject:
                        return ThisObject;
                    case DataPointerType.Parameter:
                        // ParamArray has a public setter and can be null again after construction.
                        if (ParamArray != null)
                        {
                            // Only the upper bound is checked; a negative ParameterIndex would
                            // throw IndexOutOfRangeException here. An index past the end, e.g. 3
                            // with two parameters, falls through and returns null.
                            if (pointer.ParameterIndex < ParamArray.Length)
                            {
                                return ParamArray[pointer.ParameterIndex];
                            }
                        }
                        break;
                    default:
                        return null;
                }
            }

            return null;
        }

    }
}
