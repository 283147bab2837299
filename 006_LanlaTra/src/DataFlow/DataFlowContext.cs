/*
 * Carries one intercepted call to each data flow action: its rule ID, its target object, its
 * arguments, its return value and its original object. The state constructor unpacks a
 * five-element object array in a fixed order. Any other input gives RuleId -1 with every reference
 * left null. The stack trace and timestamp are computed on first read and cached inside the
 * struct. Because a struct is copied by value, a cache filled on a copy never reaches the caller,
 * which is why actions and conditions receive it by ref.
 */
using System;
using DalteNo.Policy;
using LanlaTra.Model.Trace;

namespace LanlaTra.DataFlow
{
    /// <summary>
    /// This struct is passed to every data flow action. An invalid instance can be made with new DataFlowContext(null), which will have RuleId = -1.
    /// Before calling any other action, a new instance is created with the rule ID to call as well as all params, return objects, and this instance.
    /// </summary>
    public struct DataFlowContext
    {
        /// <summary>
        /// -1 marks either an invalid state array or a context built by the test constructor.
        /// </summary>
        public int RuleId;
        public object ReturnObject;

        public object[] ParamArray;
        public object ThisObject;
        public object Original;

        /// <summary>
        /// Stays null until StackTrace is first read or set.
        /// </summary>
        private string[] _stackTrace; 
        /// <summary>
        /// 0 means not yet stamped. See TimeUtcTicks.
        /// </summary>
        private long _timeUtcTicks;


        public DataFlowContext(object state)
        {
            if (state != null)
            {
                if (state is object[] list)
                {
                    // Expected order: [0] the rule ID as a boxed int, [1] original, [2] this, [3]
                    // argument array, [4] return. A non-int at [0] makes the unboxing cast throw.
                    if (list.Length == 5)
                    {
                        this.RuleId = (int)list[0];
                        this.Original = list[1];
                        this.ThisObject = list[2];
                        // If [3] is not an object[], the cast gives null. GetSpecifiedObject then
                        // returns null for every parameter pointer.
                        this.ParamArray = list[3] as object[]; // params args
                        this.ReturnObject = list[4];
                        this._stackTrace = null;
                        this._timeUtcTicks = 0;
                        return;
                    }
                }
            }

            this.RuleId = -1;
            this.Original = null;
            this.ThisObject = null;
            this.ParamArray = null;
            this.ReturnObject = null;
            this._stackTrace = null;
            this._timeUtcTicks = 0;
        }

        /// <summary>
        /// Not used by callbacks. Used for calling ExecuteCondition from rule tests.
        /// </summary>
        /// <param name="returnObject"></param>
        /// <param name="paramArray"></param>
        /// <param name="thisObject"></param>
        /// <param name="original"></param>
        public DataFlowContext(object returnObject, object[] paramArray, object thisObject, object original)
        {
            this.RuleId = -1;
            this.ReturnObject = returnObject;
            this.ParamArray = paramArray;
            this.ThisObject = thisObject;
            this.Original = original;
            this._stackTrace = null;
            this._timeUtcTicks = 0;
        }

        /// <summary>
        /// The first read fills the cache from StackTraceCache, and later reads on the same
        /// instance return that array. The setter can preset the value or clear it back to null.
        /// </summary>
        public string[] StackTrace
        {
            get
            {
                if (this._stackTrace == null)
                {
                    this._stackTrace = StackTraceCache.GetStackTrace();
                }

                return this._stackTrace;
            }
            set
            {
                this._stackTrace = value;
            }
        }

        public long TimeUtcTicks
        {
            get
            {
                // 0 acts as the unset marker. The first read stamps the current UTC ticks, and
                // later reads on the same instance return that same value.
                if (this._timeUtcTicks == 0)
                {
                    this._timeUtcTicks = DateTime.UtcNow.Ticks;
                }

                return this._timeUtcTicks;
            }
        }

        public object GetSpecifiedObject(DataPointer pointer)
        {
            if (pointer == null)
            {
                return null;
            }

            // Resolves a rule's data pointer to this call's object, giving null for a null
            // pointer, a null slot or an unknown type. For example, PARAMETER with index 2 on a
            // two-argument call gives null instead of throwing.
            switch (pointer.Type)
            {
                case DataPointerType.RETURN:
                    if (this.ReturnObject == null)
                    {
                        return null;
                    }

                    return this.ReturnObject;
                case DataPointerType.THIS:
                    if (this.ThisObject == null)
                    {
                        return null;
                    }

                    return this.ThisObject;
                case DataPointerType.PARAMETER:
                    if (this.ParamArray == null)
                    {
                        return null;
                    }

                    if (pointer.ParameterIndex >= this.ParamArray.Length)
                    {
                        return null;
                    }

                    return this.ParamArray[pointer.ParameterIndex];
                default:
                    return null;
            }
        }
    }
}
