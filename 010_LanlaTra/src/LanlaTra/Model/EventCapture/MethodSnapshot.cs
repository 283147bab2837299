/*
 * Records one intercepted method call: its receiver, arguments, return value, optional stack and
 * time in UTC ticks. UpdateTracked then marks the receiver and the arguments as tracked, using a
 * TrackingContext.
 */
using System.Collections.Generic;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Model.EventCapture
{
    public class MethodSnapshot
    {
        public MethodSnapshot(
            SensorClrObject thisObject,
            SensorClrObject[] arguments,
            SensorClrObject returnObject,
            long timeUtcTicks,
            IReadOnlyList<string> stack = null)
        {
            This = thisObject;
            Args = arguments;
            Return = returnObject;
            Stack = stack;
            TimeInUtcTicks = timeUtcTicks;
        }

        public SensorClrObject This { get; set; }
        public SensorClrObject[] Args { get; set; }
        public SensorClrObject Return { get; set; }
        public IReadOnlyList<string> Stack { get; set; }
        public long TimeInUtcTicks { get; }

        /// <summary>
        /// The method only ever sets Tracked to true and never clears it, so a flag set earlier
        /// stays set. Return is never marked here.
        /// </summary>
        public void UpdateTracked(TrackingContext tracking)
        {
            // Set this to be tracked if we're in.
            if (This != null)
            {
                if (tracking.IsThisTracked())
                {
                    This.Tracked = true;
                }
            }

            if (Args != null)
            {
                // See if any parameters are tracked as well.
                for (int i = 0; i < Args.Length; i++)
                {
                    // The loop index i is passed to IsParameterTracked unchanged, so Args must be
                    // in parameter order.
                    SensorClrObject parameter = Args[i];
                    // A null argument is skipped, but it still uses up its index, so the arguments
                    // after it keep their positions.
                    if (parameter == null)
                    {
                        continue;
                    }

                    if (tracking.IsParameterTracked(i))
                    {
                        parameter.Tracked = true;
                    }
                }
            }
        }
    }
}
