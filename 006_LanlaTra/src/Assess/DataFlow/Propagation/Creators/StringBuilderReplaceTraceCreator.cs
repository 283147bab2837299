using DalteNo.Logs;
using DalteNo.Policy;
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
    /// <summary>
    /// This class handles the cases where StringBuilder.Replace is used.
    /// We need to add a new event to the tag based on which part of the string from was replaced.
    /// If all the tags in the original code are removed, we should remove the tag from the object.
    /// </summary>
    public class StringBuilderReplaceTraceCreator : BaseTraceCreator
    {
        private readonly ITagCommand _tagCommand;

        public StringBuilderReplaceTraceCreator(DataFlowRule rule, ITagCommand tagCommand, IAssessContext assessContext, Common.Configurations.IConfiguration config, ISnapshotCreator snapshotCreator)
            : base(rule, assessContext, config, snapshotCreator)
        {
            this._tagCommand = tagCommand;
        }

        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
        {
            // When replace doesn't make any change it probably means that the search pattern
            // or replacement string didn't actually match anything in the content.
            var before = context.Original.ToString();
            var after = context.ThisObject.ToString();
            if (string.Equals(before, after, System.StringComparison.Ordinal))
            {
                return null;
            }

            // The tag command computes the tags that remain after the replace.
            var tags = this._tagCommand.Execute(ref context, tracking);

            // If a replace removes all the tags, we should remove the tags from the StringBuilder
            // because it no longer represents user input.
            if (tags == null || !tags.HasTags())
            {
                // The untracked case is also checked, so that Remove is only called for an object
                // that is in the trace map.
                if (tracking.IsThisTracked())
                {
                    Logging.LogVerbose(() => "StringBuilderReplace replace removed taint - removing object from trace");
                    // Once the object is dropped from the trace map, later operations on this
                    // StringBuilder see it as untracked.
                    this.AssessContext.TraceMap.Remove(context.ThisObject);
                }

                return null;
            }

            var methodSnapshot = this.SnapshotCreator.CaptureMethodCall(ref context, this.Rule.SigInfo, this._shouldCaptureStackTraces, captureReturnValue: false);
            // The tracked state is marked on the snapshot before the event is built from it.
            methodSnapshot.UpdateTracked(tracking);

            var assessEvent = AssessEventFactory.CreateForPropagator(this.Rule, methodSnapshot, tags, tracking.PreviousTraces, this.AssessContext);
            var trace = new AssessTrace(tracking.PreviousTraces, assessEvent);
            return new TraceUpdatePlan(target, trace);
        }
    }
}
