/*
 * Creates the trace for a string read from a tracked Uri. When the Uri's top event is a request
 * URL getter, the string is tagged from a computed start position to its end, so the leading host
 * and application part stay untagged. For any other Uri, the shared trace builder applies the
 * rule's tag command as usual. Both paths wrap the single resulting trace in an update plan for
 * the target, or return null when no trace is made.
 */
using System;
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
    /// This class handles the cases where Uri String are created.
    ///
    /// The Uri can either be created from another tracked string, or it can
    /// initialize a new Uri object.
    /// </summary>
    public class UriStringTraceCreator : BaseTraceCreator
    {
        private readonly UriTagRangeHelper _uriTagRangeHelper;
        private readonly ITagCommand _tagCommand;
        private readonly PropagationTraceBuilder _traceBuilder;

        public UriStringTraceCreator(DataFlowRule rule, IAssessContext assessContext, Common.Configurations.IConfiguration config, ISnapshotCreator snapshotCreator, string applicationPath, ITagCommand tagCommand, PropagationTraceBuilder traceBuilder)
            : base(rule, assessContext, config, snapshotCreator)
        {
            this._tagCommand = tagCommand;
            this._uriTagRangeHelper = new UriTagRangeHelper(applicationPath, rule.MethodSignature);
            this._traceBuilder = traceBuilder;
        }

        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
        {
            if (!tracking.IsThisTracked())
            {
                return null;
            }

            var trace = tracking.GetTraceForThis();
            // A tracked Uri with no events has no top event to read tags from, so nothing is
            // propagated.
            if (trace.Events == null || trace.Events.Count == 0)
            {
                return null;
            }

            AssessTrace traceToFollow;

            // Only Uris whose latest event is one of three request URL getters take the custom
            // path; all others keep the tag command's ranges.
            if (this.IsUriFromHttpRequest(trace))
            {
                traceToFollow = this.CreateTraceWithCustomTagsForUriSource(ref context, tracking, target, trace);
                if (traceToFollow == null)
                {
                    return null;
                }

                return new TraceUpdatePlan(target, traceToFollow);
            }

            traceToFollow = this._traceBuilder.Create(this.Rule, ref context, tracking, this._tagCommand);
            if (traceToFollow == null)
            {
                return null;
            }

            return new TraceUpdatePlan(target, traceToFollow);
        }

        private AssessTrace CreateTraceWithCustomTagsForUriSource(ref DataFlowContext context, TrackingContext tracking, object target, AssessTrace trace)
        {
            var s = target as string;
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }

            var uri = context.ThisObject as Uri;
            if (uri == null)
            {
                return null;
            }

            // The start is just past the app path, host, port or page extension; -1 means none was
            // found, e.g. a string that lacks the host.
            var start = this._uriTagRangeHelper.FindStart(uri, s);
            if (start == -1)
            {
                return null;
            }

            var end = s.Length - 1;
            // FindStart can return target.Length, one past the last index; that case leaves no
            // characters to tag and is rejected here.
            if (start > end)
            {
                return null;
            }

            // only keep tags that end after start.
            var tags = trace.TopEvent.TagRanges.TagRangeList;
            var tagsFromStart = new TagRanges();

            for (int i = 0; i < tags.Count; i++)
            {
                var sourceTagRange = tags[i];
                // A stop of -1 is treated as open-ended. Every kept tag is widened to start..end
                // whatever its own start, e.g. a tag 0..30 with start 22 in a 40-character string
                // becomes 22..39, while a tag stopping at or before start is dropped.
                if (sourceTagRange.Stop == -1 || sourceTagRange.Stop > start)
                {
                    tagsFromStart.AddTagRange(start, end, tags[i].Tag);
                }
            }

            if (!tagsFromStart.HasTags())
            {
                return null;
            }

            var methodSnapshot = this.SnapshotCreator.CaptureMethodCall(
                ref context,
                this.Rule.SigInfo,
                this._shouldCaptureStackTraces,
                captureReturnValue: false);

            methodSnapshot.UpdateTracked(tracking);
            var assessEvent = AssessEventFactory.CreateForPropagator(this.Rule, methodSnapshot, tagsFromStart, tracking.PreviousTraces, this.AssessContext);
            return new AssessTrace(tracking.PreviousTraces, assessEvent);
        }

        private bool IsUriFromHttpRequest(AssessTrace trace)
        {
            // Matched by exact signature text, so other request types fall back to the tag command
            // path.
            var assessEvent = trace.TopEvent;
            return
                assessEvent.Signature == "System.Uri System.Web.HttpRequest.get_Url()" ||
                assessEvent.Signature == "System.Uri System.Web.UnvalidatedRequestValues.get_Url()" ||
                assessEvent.Signature == "System.Uri System.Net.Http.HttpRequestMessage.get_RequestUri()";
        }
    }
}
