/*
 * Carries the values of one intercepted call (rule id, original object, this object, arguments and
 * return value) and resolves data pointers against them. It is built either from a packed
 * five-element object array or from the values one by one. The stack trace and the timestamp are
 * computed only on first request. Because this is a struct, those cached values are stored only in
 * the copy that was queried, so a copy passed by value and queried there leaves the caller's copy
 * unfilled.
 */
using System;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using DalteNo.Trace;
using DalteNo.Utilities;
using LanlaTra.Model.Trace;

namespace LanlaTra.Sensors.DataFlow
{
    public struct DataFlowContext
    {
        /// <summary>
        /// Holds -1 unless it was read from a valid state array or assigned directly.
        /// </summary>
        public int RuleId;
        public object ReturnObject;
        public object[] ParamArray;
        public object ThisObject;
        public object Original;
        /// <summary>
        /// underlying stack trace value
        /// </summary>
        private string[] _stackTrace;

        /// <summary>
        /// underlying time value
        /// </summary>
        private long _timeUtcTicks;

        /// <summary>
        /// The state must be an object[] of exactly five elements in the order rule id, original,
        /// this, arguments, return. Null or any other shape yields an empty context with RuleId -1.
        /// Element 0 must be a boxed int or the cast throws, and element 3 becomes null if it is
        /// not an object[].
        /// </summary>
        public DataFlowContext(object state)
        {
            if (state != null)
            {
                var stateArray = state as object[];
                if (stateArray != null &&
                    stateArray.Length == 5)
                {
                    RuleId = (int)stateArray[0];
                    Original = stateArray[1];
                    ThisObject = stateArray[2];
                    ParamArray = stateArray[3] as object[];
                    ReturnObject = stateArray[4];
                    _stackTrace = null;
                    _timeUtcTicks = 0;
                    return;
                }
            }
            RuleId = -1;
            Original = null;
            ThisObject = null;
            ParamArray = null;
            ReturnObject = null;
            _stackTrace = null;
            _timeUtcTicks = 0;
        }
        public DataFlowContext(object returnObject, object[] paramArray, object thisObject, object original)
        {
            RuleId = -1;
            ReturnObject = returnObject;
            ParamArray = paramArray;
            ThisObject = thisObject;
            Original = original;
            _stackTrace = null; //stack trace created in the GetStackTrace function when needed
            _timeUtcTicks = 0; //time created in the TimeUtcTick function when needed
        }
        public string[] GetStackTrace(IStackTraceCache stackTraceCache)
        {
            // The cache is consulted only until it returns a non-null array; after that, calls on
            // the same copy reuse the stored array.
            return _stackTrace ?? (_stackTrace = stackTraceCache.GetStackTrace());
        }

        public long TimeUtcTicks
        {
            get
            {
                // Zero means not yet taken, so the first read stamps the current UTC ticks and
                // later reads on the same copy return that same instant.
                if (_timeUtcTicks == 0)
                {
                    _timeUtcTicks = DateTime.UtcNow.Ticks;
                }
                return _timeUtcTicks;
            }
        }

        /// <summary>
        /// A null pointer, an unknown pointer type, a missing argument array or an index past the
        /// end all give null; for example, index 2 with two arguments returns null.
        /// </summary>
        public object GetSpecifiedObject(DataPointer pointer)
        {
            if (pointer == null)
            {
                return null;
            }
            switch (pointer.Type)
            {
                case DataPointerType.Return:
                    return ReturnObject;
                case DataPointerType.This:
                    return ThisObject;
                case DataPointerType.Argument:
                    if (ParamArray == null)
                    {
                        return null;
                    }
                    if (pointer.ParameterIndex >= ParamArray.Length)
                    {
                        return null;
                    }
                    return ParamArray[pointer.ParameterIndex];
                default:
                    return null;
            }
        }
    }
}
