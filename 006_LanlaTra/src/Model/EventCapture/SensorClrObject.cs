/*
 * Holds captured method-call data. Each SensorClrObject is a text snapshot of one value with its
 * hash code and tracking flag. MethodSnapshot groups the snapshots of the receiver, arguments and
 * return value with an optional stack and a capture time, and UpdateTracked later copies tracking
 * state onto them.
 */
using LanlaTra.Assess.DataFlow.Tracking;

namespace LanlaTra.Model.EventCapture
{
    public class SensorClrObject
    {
        public bool Tracked { get; set; }
        public int HashCode { get; set; }
        public string Value { get; set; }
        public bool NeedsHashCodeAppended { get; set; }
    }

    public class MethodSnapshot
    {
        public SensorClrObject This { get; set; }
        public SensorClrObject[] Args { get; set; }
        public SensorClrObject Return { get; set; }
        public string[] Stack { get; set; }
        public long TimeInUtcTicks { get; private set; }

        public MethodSnapshot(SensorClrObject thisObject, SensorClrObject[] arguments, SensorClrObject returnObject, long timeUtcTicks, string[] stack = null)
        {
            This = thisObject;
            Args = arguments;
            Return = returnObject;
            Stack = stack;
            TimeInUtcTicks = timeUtcTicks;
        }

        /// <summary>
        /// Only ever sets flags to true, so a snapshot already marked stays marked and the return
        /// value is never touched. Argument positions map one to one to parameter indexes, and null
        /// slots are skipped.
        /// </summary>
        public void UpdateTracked(TrackingContext tracking)
        {
            if (This != null && tracking.IsThisTracked())
            {
                This.Tracked = true;
            }

            if (Args != null)
            {
                for (int i = 0; i < Args.Length; ++i)
                {
                    if (Args[i] != null && tracking.IsParameterTracked(i))
                    {
                        Args[i].Tracked = true;
                    }
                }
            }
        }
    }
}
