/*
 * Holds the receiver, arguments, return value, optional stack and capture time of a single method
 * call. It can also mark those captured objects as tracked according to a TrackingContext.
 */
using System.Collections.Generic;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Model.EventCapture
{
    public class MethodSnapshot
    {
        public MethodSnapshot(SensorClrObject thisObject, SensorClrObject[] arguments, SensorClrObject returnObject,
            long timeUtcTicks, IReadOnlyList<string> stack = null)
        {
            This = thisObject;
            Args = arguments;
            Return = returnObject;
            TimeInUtcTicks = timeUtcTicks;
            Stack = stack;
        }

        public SensorClrObject This { get; set; }

        public SensorClrObject[] Args { get; set; }

        public SensorClrObject Return { get; set; }

        public IReadOnlyList<string> Stack { get; set; }

        public long TimeInUtcTicks { get; }

        /// <summary>
        /// Only ever sets Tracked to true and never clears it, and the return value is left alone.
        /// Argument index i is passed to IsParameterTracked, so Args must be in parameter order. A
        /// null Args array stops the method after the receiver is handled, and null entries are
        /// skipped.
        /// </summary>
        public void UpdateTracked(TrackingContext tracking)
        {
            if (This != null && tracking.IsThisTracked())
            {
                This.Tracked = true;
            }

            if (Args == null)
            {
                return;
            }

            for (int i = 0; i < Args.Length; i++)
            {
                var obj = Args[i];

                if (obj == null)
                {
                    continue;
                }

                if (tracking.IsParameterTracked(i))
                {
                    obj.Tracked = true;
                }
            }
        }
    }
}
