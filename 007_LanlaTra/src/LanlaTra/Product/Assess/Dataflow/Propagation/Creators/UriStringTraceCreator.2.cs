/*
 * Creates the propagation trace when a string is produced from a tracked Uri through the members
 * the factory routes here. If the Uri's latest event shows it came from an HTTP request, the new
 * trace carries tags only over the part after the application path or handler extension, as found
 * by UriSourceTagRangeHelper. Otherwise the shared trace builder produces an ordinary trace.
 * Either way the result is wrapped in a TraceUpdatePlan for the target, and null means nothing is
 * recorded.
 */
using DalteNo.Configurations;
using LanlaTra.DataFlow.Propagation.Updates;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Product.Assess.DataFlow.TagCommands;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using System;
using TraceUpdatePlan = LanlaTra.Product.Assess.DataFlow.Propagation.Updates.TraceUpdatePlan;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Creators
{
    public class UriStringTraceCreator : BaseTraceCreator
    {
        private readonly UriSourceTagRangeHelper _uriSourceTagRangeHelper;
        private readonly IEventIdProvider _eventIdProvider;
        private readonly ITagCommand _tagCommand;
        private readonly IPropagationTraceBuilder _traceBuilder;

        public UriStringTraceCreator(DataFlowRule rule, IThreadDataContainer threadDataContainer,
            IEventIdProvider eventIdProvider, IConfiguration config, ISnapshotCreator snapshotCreator,
            string applicationPath, ITagCommand tagCommand, IPropagationTraceBuilder traceBuilder)
            : base(rule, threadDataContainer, config, snapshotCreator)
        {
            _eventIdProvider = eventIdProvider;
            _uriSourceTagRangeHelper = new UriSourceTagRangeHelper(applicationPath);
            _tagCommand = tagCommand;
            _traceBuilder = traceBuilder;
        }

        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking,
            object target)
        {
            // Only the Uri instance itself is considered; an untracked Uri produces no update.
            if (!tracking.IsThisTracked())
            {
                return null;
            }

            var trace = tracking.GetTraceForThis();
            var resultTopEvent = trace?.TopEvent;
            // A trace without events has no top event to classify, so no update is planned.
            if (trace == null || trace.EventsCount == 0 || resultTopEvent == null)
            {
                return null;
            }

            if (IsUriFromHttpRequest(resultTopEvent))
            {
                var traceWithCustomTagsForUriSource = CreateTraceWithCustomTagsForUriSource(ref context, tracking, target, resultTopEvent);
                if (traceWithCustomTagsForUriSource == null)
                {
                    // When no custom range can be found, no trace is made at all instead of
                    // falling back to the ordinary builder.
                    return null;
                }
                return new TraceUpdatePlan(target, traceWithCustomTagsForUriSource);
            }

            var assessTrace = _traceBuilder.Create(Rule, ref context, tracking, _tagCommand);
            if (assessTrace == null)
            {
                return null;
            }
            return new TraceUpdatePlan(target, assessTrace);
        }

        private AssessTrace CreateTraceWithCustomTagsForUriSource(ref DataFlowContext context, TrackingContext tracking, object target,
            AssessEvent topEvent)
        {
            // Requires a non-empty string result and a Uri as the call's instance; anything else
            // yields no trace.
            if (!(target is string targetString) ||
                string.IsNullOrEmpty(targetString) || !(context.ThisObject is Uri uri))
            {
                return null;
            }

            var customTagStart = _uriSourceTagRangeHelper.FindStart(uri, targetString);
            if (customTagStart == -1)
            {
                return null;
            }

            // When start equals the string length, it exceeds this end and the tail would be
            // empty.
            var customTagEnd = targetString.Length - 1;
            if (customTagStart > customTagEnd)
            {
                return null;
            }

            var tagRanges = topEvent.TagRanges?.TagRangeList;
            if (tagRanges == null)
            {
                return null;
            }

            var customTagRanges = new TagRanges();
            for (var i = 0; i < tagRanges.Count; i++)
            {
                var tagRange = tagRanges[i];
                // A stop of -1 counts as open-ended. With start 21, a range stopping at 10 is
                // dropped, while one stopping at 30 or -1 adds its tag from 21 to the last index;
                // original starts are not kept.
                if (tagRange.Stop == -1 || tagRange.Stop > customTagStart)
                {
                    customTagRanges.AddTagRange(customTagStart, customTagEnd, tagRange.Tag);
                }
            }

            // If every range ended before the start, no tag reaches the new string and no trace is
            // made.
            if (!customTagRanges.HasTags())
            {
                return null;
            }

            var snapshot = SnapshotCreator.CaptureMethodCall(ref context, Rule.SigInfo, ShouldCaptureStackTraces);
            // The snapshot takes on the tracking state before the event is built from it.
            snapshot.UpdateTracked(tracking);
            var customTopEvent = AssessEventFactory.CreateForPropagator(Rule, snapshot, customTagRanges, tracking.PreviousTraces, _eventIdProvider);
            // The new trace links to the previous traces, with the custom event on top.
            return new AssessTrace(tracking.PreviousTraces, customTopEvent);
        }

        // Whether the Uri was returned by `System.Uri System.Web.HttpRequest.get_Url()`, `System.Uri System.Web.UnvalidatedRequestValues.get_Url()`
        // or `System.Uri System.Net.Http.HttpRequestMessage.get_RequestUri()` 
        private bool IsUriFromHttpRequest(AssessEvent topEvent)
        {
            return topEvent.Signature == "System.Uri System.Web.HttpRequest.get_Url()"
                   || topEvent.Signature == "System.Uri System.Web.UnvalidatedRequestValues.get_Url()"
                   || topEvent.Signature == "System.Uri System.Net.Http.HttpRequestMessage.get_RequestUri()";
        }
    }
}
