/*
 * Builds a new trace when a sanitizing method runs on tracked data, applying the tag given at
 * construction. It measures the target's length and runs the control tag command over the tag
 * ranges of the first previous trace's top event. Only if tags remain does it capture a method
 * snapshot, build a propagator event and wrap it in a trace stored in tracking.NewTrace, for a map
 * updater to register.
 */
namespace LanlaTra.Sensors.DataFlow
{
    using DalteNo.Policy;
    using DalteNo.Utilities;
    using LanlaTra.Model;
    using LanlaTra.Model.EventCapture;
    using LanlaTra.Model.Trace;
    using global::LanlaTra.DataFlow;
    using global::LanlaTra.Model.TagCommands;

    /// <summary>
    /// Handles creation of sanitizer traces.
    /// </summary>
    public class SanitizerTraceCreator : ITraceCreator
    {
        /// <summary>
        /// Tag name passed to the control tag command on every call.
        /// </summary>
        private string _tag;

        public SanitizerTraceCreator(string tag)
        {
            _tag = tag;
        }

        public bool CreateTraces(
            ref DataFlowContext context,
            ref TrackingContext tracking,
            DataFlowRule rule,
            object target,
            IAssessContext assessContext,
            LanlaTra.Sensors.SensorsInitState sensorState)
        {
            int length;

            // Only strings, char arrays and byte arrays have a length that can be measured here;
            // any other target gets 0.
            switch (target)
            {
                case string s:
                    length = s.Length;
                    break;

                case char[] cArray:
                    length = cArray.Length;
                    break;

                case byte[] bArray:
                    length = bArray.Length;
                    break;

                default:
                    length = 0;
                    break;
            }

            // An empty or unsupported target creates no trace, and the method returns false.
            if (length == 0)
            {
                return false;
            }

            // Only the first previous trace's tags are used, so the lookup must already have found
            // at least one trace.
            TagRanges controlTags = Propagation.ControlTagCommand(tracking.PreviousTraces[0].TopEvent.TagRanges, length, _tag);
            if (controlTags.HasTags())
            {
                MethodSnapshot snapshot = SnapshotCreator.Instance.CaptureMethodCall(ref context, rule.SigInfo, sensorState.EnablePropagatorStackTraces, false);
                snapshot.UpdateTracked(ref tracking);

                AssessEvent evt = AssessEventFactory.CreateForPropagator(rule, snapshot, controlTags, tracking.PreviousTraces, assessContext);
                // The new trace links to every previous trace, even though its tags come from the
                // first one only.
                tracking.NewTrace = new AssessTrace(tracking.PreviousTraces, evt);
                
                return true;
            }

            return false;
        }
    }
}
