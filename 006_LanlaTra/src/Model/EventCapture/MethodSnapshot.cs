using LanlaTra.DataFlow;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Model.EventCapture
{
    /// <summary>
    ///     Represents a concise version of all of the information that we want to store for this method.
    /// </summary>
    public class MethodSnapshot
    {
        /// <summary>
        ///     The C# 'this' object for this method. This is actually the object 'this' pointer, as used
        ///     in the rest of the body of this target method.
        /// </summary>
        public SensorClrObject This { get; set; }

        /// <summary>
        ///     These will be computed to the stringified hash codes and contents of the arguments at the point in time
        ///     at the beginning of the target method. Note that adding values to contents that might change will not be
        ///     accurately predictable.
        /// </summary>
        public SensorClrObject[] Args { get; set; }

        /// <summary>
        ///     This is the computed return value from this method. This value should never be
        ///     changed when adding values to the contents, since it must be the snapshot of the
        ///     return value at the very end of this target method.
        /// </summary>
        public SensorClrObject Return { get; set; }

        /// <summary>
        ///     This is a stringified representation of the CLR call stack (subset) that lead to this
        ///     call to this target method.
        /// </summary>
        public string[] Stack { get; set; }

        /// <summary>
        ///     This is the time in UTC for the start of the method.
        /// </summary>
        public long TimeInUtcTicks { get; private set; }

        /// <summary>
        ///     Basic Constructor.
        /// </summary>
        public MethodSnapshot(SensorClrObject thisObject, SensorClrObject[] arguments, SensorClrObject returnObject, long timeUtcTicks, string[] stack = null)
        {
            This = thisObject;
            Args = arguments;
            Return = returnObject;
            Stack = stack;
            TimeInUtcTicks = timeUtcTicks;
        }

        /// <summary>
        ///     Used after the hooked method call returns for updating information regarding whether or not objects are
        ///     "tracked". This is used for determining if we are likely to have done any propagation and thus Trace did occur.
        /// </summary>
        public void UpdateTracked(ref TrackingContext tracking)
        {
            // This is only marked tracked once the call's tracking context reports it; an
            // untracked flag is never cleared here.
            if (This != null && tracking.ThisObjectTracked)
            {
                This.Tracked = true;
            }

            // A method without arguments has a null Args array, which is skipped.
            if (Args != null)
            {
                tracking.UpdateTrackedForArgs(Args);
            }
        }
    }
}
