/*
 * Carries taint from a tracked Uri to a string read from it. When the Uri's trace starts at an
 * HTTP request URL getter, the helper finds where the tracked portion begins in the returned
 * string, and each kept source tag is reapplied from there to the string's end. Any other source
 * goes to the shared trace builder as a normal propagation. Untracked Uris, empty traces and
 * failed lookups produce no plan.
 */
using System;
using DalteNo.Configurations;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Policy;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Model.EventCapture;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
    public class UriStringTraceCreator : BaseTraceCreator
    {
        private readonly UriTagRangeHelper _uriTagRangeHelper;

        private readonly ITagCommand _tagCommand;

        private readonly PropagationTraceBuilder _traceBuilder;

        public UriStringTraceCreator(DataFlowRule rule, IAssessContext assessContext,
                                     IConfiguration config, ISnapshotCreator snapshotCreator,
                                     string applicationPath, ITagCommand tagCommand, PropagationTraceBuilder traceBuilder)
            : base(rule, assessContext, config, snapshotCreator)
        {
            _tagCommand = tagCommand;
            _uriTagRangeHelper = new UriTagRangeHelper(applicationPath, rule.MethodSignature);
            _traceBuilder = traceBuilder;
        }

        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
        {
            if (!tracking.IsThisTracked())
                return null;

            AssessTrace trace = tracking.GetTraceForThis();
            // A trace with no events has no top event to inspect, so it is ignored.
            if (trace != null && trace.Events != null && trace.Events.Count != 0)
            {
                if (IsUriFromHttpRequest(trace))
                {
                    // The Uri came from the request, so apply the UriTagRange tagging logic.
                    AssessTrace result = CreateTraceWithCustomTagsForUriSource(ref context, tracking, target, trace);
                    if (result != null)
                        return new TraceUpdatePlan(target, result);
                }
                else
                {
                    // Otherwise handle this like a normal propagation.
                    AssessTrace result = _traceBuilder.Create(Rule, ref context, tracking, _tagCommand);
                    if (result != null)
                        return new TraceUpdatePlan(target, result);
                }
            }

            return null;
        }

        private AssessTrace CreateTraceWithCustomTagsForUriSource(ref DataFlowContext context, TrackingContext tracking,
                                                                    object target, AssessTrace trace)
        {
            // A null, non-string or empty target gives no custom trace.
            string targetStr = target as string;
            if (!string.IsNullOrEmpty(targetStr))
            {
                Uri uri = context.ThisObject as Uri;
                if (uri == null)
                    return null;
                // A return of -1 means no start was found. A start past the last index, such as
                // start equal to the string length, leaves no characters to tag.
                int start = _uriTagRangeHelper.FindStart(uri, targetStr);
                if (start == -1)
                    return null;

                // The end is inclusive: for a 24-character string it is 23.
                int end = targetStr.Length - 1;
                if (start > end)
                    return null;

                TagRanges newTags = new TagRanges();
                var oldTagRanges = trace.TopEvent.TagRanges.TagRangeList;

                for (int stringIdx = 0; stringIdx < oldTagRanges.Count; stringIdx++)
                {
                    var oldTagRange = oldTagRanges[stringIdx];
                    // A Stop of -1 is treated as open-ended and always kept; otherwise a range
                    // ending at or before start is dropped. With start 11, a range stopping at 5
                    // is skipped while one stopping at 15 is kept.
                    if (oldTagRange.Stop != -1 && oldTagRange.Stop <= start)
                        continue;
                    // Each kept range adds its tag over the whole start-to-end span, not over its
                    // own original extent.
                    newTags.AddTagRange(start, end, oldTagRanges[stringIdx].Tag);
                }
                if (!newTags.HasTags())
                    return null;

                // The snapshot and event are built only once new tags exist, and the tracking
                // state is copied onto the snapshot first.
                MethodSnapshot method = SnapshotCreator.CaptureMethodCall(ref context, Rule.SigInfo, _shouldCaptureStackTraces);
                method.UpdateTracked(tracking);

                AssessEvent assessEvent = AssessEventFactory.CreateForPropagator(Rule, method, newTags,
                                                                                    tracking.PreviousTraces, AssessContext);

                return new AssessTrace(tracking.PreviousTraces, assessEvent);
            }

            return null;
        }

        private bool IsUriFromHttpRequest(AssessTrace trace)
        {
            AssessEvent evt = trace.TopEvent;
            // Only the trace's top event decides the source. These three URL getters count as
            // coming from a request, and any other signature takes the normal propagation path.
            if (evt.Signature == "System.Uri System.Web.HttpRequest.get_Url()" ||
                evt.Signature == "System.Uri System.Web.UnvalidatedRequestValues.get_Url()")
                return true;
            return evt.Signature == "System.Uri System.Net.Http.HttpRequestMessage.get_RequestUri()";
        }
    }
}
