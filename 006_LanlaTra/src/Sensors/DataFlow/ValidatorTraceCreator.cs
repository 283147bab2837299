/*
 * Marks tracked data as validated by adding a propagator event to each previous trace in place
 * instead of creating a new trace. For every previous trace it runs the control tag command with
 * the constructor's tag over the top event's tag ranges and the target's length. Where tags
 * result, it captures a snapshot, builds an event whose only parent is that trace, appends the
 * event and logs the trace.
 */
namespace LanlaTra.Sensors.DataFlow
{
    using System.Collections.Generic;
    using DalteNo.Policy;
    using DalteNo.Utilities;
    using LanlaTra.DataFlow;
    using LanlaTra.Model;
    using LanlaTra.Model.EventCapture;
    using LanlaTra.Model.Trace;
    using LanlaTra.Utilities;

    /// <summary>
    /// Handles creation of validation traces.
    /// </summary>
    public class ValidatorTraceCreator : ITraceCreator
    {
        /// <summary>
        /// Tag name applied to every previous trace.
        /// </summary>
        private string _tag;

        public ValidatorTraceCreator(string tag)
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
            for (int i = 0; i < tracking.PreviousTraces.Count; i++)
            {
                var trace = tracking.PreviousTraces[i];
                
                // Only a string target gives a length; any other target passes 0 to the tag
                // command.
                int length = 0;
                if (target is string)
                {
                    length = ((string)target).Length;
                }
                TagRanges tags = LanlaTra.Model.TagCommands.Propagation.ControlTagCommand(trace.TopEvent.TagRanges, length, _tag);
                Logging.Log(LoggingLevel.Trace, () => string.Format("Validator tags: {0}", tags));

                if (tags.HasTags())
                {
                    MethodSnapshot snapshot = SnapshotCreator.Instance.CaptureMethodCall(ref context, rule.SigInfo, sensorState.EnablePropagatorStackTraces, false);
                    snapshot.UpdateTracked(ref tracking);

                    // Each event names only its own trace as parent, so traces stay separate
                    // rather than being merged.
                    var prevList = new List<AssessTrace>() { trace };

                    AssessEvent evt = AssessEventFactory.CreateForPropagator(rule, snapshot, tags, prevList, assessContext);
                    // The existing trace is extended in place, so its new top event is the
                    // validation event.
                    trace.Events.Add(evt);
                    trace.LogTrace();
                }
            }
            
            // Returns false in every case; the work is done by changing the existing traces, and
            // tracking.NewTrace is left unset.
            return false;
        }
    }
}
