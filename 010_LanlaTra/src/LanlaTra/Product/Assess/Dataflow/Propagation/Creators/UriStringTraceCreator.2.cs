/*
 * Builds the propagated trace when a Uri's string form is read. If the Uri's own trace began at an
 * HTTP request URL getter, every tag that reaches the application-relative part is re-applied to
 * just that part of the string, using the range helper; for any other origin the shared trace
 * builder is used. Untracked Uris, missing events and failed lookups all yield null, meaning no
 * update.
 */
using System;
using DalteNo.Configurations;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Product.Assess.DataFlow.TagCommands;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Creators
{
    public class UriStringTraceCreator : BaseTraceCreator
    {
        private readonly UriSourceTagRangeHelper _uriSourceTagRangeHelper;
        private readonly IEventIdProvider _eventIdProvider;
        private readonly ITagCommand _tagCommand;
        private readonly IPropagationTraceBuilder _traceBuilder;

        public UriStringTraceCreator(
            DataFlowRule rule,
            IThreadDataContainer threadDataContainer,
            IEventIdProvider eventIdProvider,
            IConfiguration config,
            ISnapshotCreator snapshotCreator,
            String applicationPath,
            ITagCommand tagCommand,
            IPropagationTraceBuilder traceBuilder)
            : base(rule, threadDataContainer, config, snapshotCreator)
        {
            _eventIdProvider = eventIdProvider;
            _tagCommand = tagCommand;
            _traceBuilder = traceBuilder;
            _uriSourceTagRangeHelper = new UriSourceTagRangeHelper(applicationPath);
        }

        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, Object target)
        {
            // Only the Uri itself ("this") is checked; if it is not tracked, no trace is made.
            if (tracking.IsThisTracked())
            {
                var trace = tracking.GetTraceForThis();
                var topEvent = trace?.TopEvent;

                // A trace with no events cannot say where the Uri came from, so nothing is built.
                if (trace == null || trace.EventsCount == 0 || topEvent == null)
                {
                    return null;
                }

                // Only request-URL origins get narrowed tags; other Uris get the standard
                // propagation.
                if (IsUriFromHttpRequest(topEvent))
                {
                    var newTrace = CreateTraceWithCustomTagsForUriSource(ref context, tracking, target, topEvent);
                    if (newTrace == null)
                    {
                        return null;
                    }
                    return new TraceUpdatePlan(target, newTrace);
                }

                var createdTrace = _traceBuilder.Create(Rule, ref context, tracking, _tagCommand);
                if (createdTrace == null)
                {
                    return null;
                }
                return new TraceUpdatePlan(target, createdTrace);
            }

            return null;
        }

        private AssessTrace CreateTraceWithCustomTagsForUriSource(ref DataFlowContext context, TrackingContext tracking, Object target, AssessEvent topEvent)
        {
            // The custom path needs a non-empty string result to place ranges on.
            if (!(target is String targetString) || String.IsNullOrEmpty(targetString))
            {
                return null;
            }

            // The Uri comes from the call's receiver, which the helper needs for its scheme, host
            // and port.
            var uri = context.ThisObject as Uri;
            if (uri == null)
            {
                return null;
            }

            var start = _uriSourceTagRangeHelper.FindStart(uri, targetString);
            if (start == -1)
            {
                return null;
            }

            // A start equal to the string length, which the helper allows, is rejected here
            // because there is nothing left to tag.
            var end = targetString.Length - 1;
            if (start > end)
            {
                return null;
            }

            var currentTags = topEvent.TagRanges?.TagRangeList;

            if (currentTags == null)
            {
                return null;
            }

            var remappedTagRanges = new TagRanges();

            for (var i = 0; i < currentTags.Count; i++)
            {
                TagRange tagRange = currentTags[i];

                // A Stop of -1 keeps the tag, as does any Stop past start. Example: start 16,
                // string length 20: a tag stopping at 10 is dropped, one stopping at 18 becomes 16
                // to 19.
                if (tagRange.Stop == -1 || tagRange.Stop > start)
                {
                    // Each kept tag covers the whole tail, whatever its original start.
                    remappedTagRanges.AddTagRange(start, end, tagRange.Tag);
                }
            }

            // If no tag reaches the tail, no trace is made, rather than an event with no tags.
            if (!remappedTagRanges.HasTags())
            {
                return null;
            }

            // The snapshot is updated with the tracking state before the event is built from it,
            // so the event reflects what was tracked.
            var snapshot = SnapshotCreator.CaptureMethodCall(ref context, Rule.SigInfo, this.ShouldCaptureStackTraces);
            snapshot.UpdateTracked(tracking);
            var assessEvent = AssessEventFactory.CreateForPropagator(Rule, snapshot, remappedTagRanges, tracking.PreviousTraces, _eventIdProvider);
            return new AssessTrace(tracking.PreviousTraces, assessEvent);
        }

        private Boolean IsUriFromHttpRequest(AssessEvent topEvent)
        {
            return topEvent.Signature == "System.Uri System.Web.HttpRequest.get_Url()" ||
                   topEvent.Signature == "System.Uri System.Web.UnvalidatedRequestValues.get_Url()" ||
                   topEvent.Signature == "System.Uri System.Net.Http.HttpRequestMessage.get_RequestUri()";
        }
    }
}
