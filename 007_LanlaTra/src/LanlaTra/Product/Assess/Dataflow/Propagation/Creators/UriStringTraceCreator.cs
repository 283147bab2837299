/*
 * Creates traces for strings read from a tracked Uri. When the Uri came straight from an HTTP
 * request's URL getter, the new trace narrows each remaining tag of that source event to the
 * application-relative tail of the string, found by the range helper. For other Uri sources the
 * shared trace builder handles the rule with the tag command. When the tail cannot be placed or no
 * tags remain, null is returned, meaning no trace update.
 */
using System;
using System.Web;
using DalteNo.Configurations;
using LanlaTra.Common;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Lib.Model;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;
using LanlaTra.Product.Assess.Dataflow.Propagation.Values;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Utilities;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Creators
{
    public class UriStringTraceCreator : BaseTraceCreator
    {
        private readonly UriSourceTagRangeHelper _uriSourceTagRangeHelper;
        private readonly IEventIdProvider _eventIdProvider;
        private readonly ITagCommand _tagCommand;
        private readonly IPropagationTraceBuilder _traceBuilder;

        public UriStringTraceCreator(DataflowRule rule,
            IThreadDataContainer threadDataContainer,
            IEventIdProvider eventIdProvider,
            IConfiguration config,
            ISnapshotCreator snapshotCreator,
            string applicationPath,
            ITagCommand tagCommand,
            IPropagationTraceBuilder traceBuilder) : base(rule, threadDataContainer, config, snapshotCreator)
        {
            _uriSourceTagRangeHelper = new UriSourceTagRangeHelper(applicationPath);
            _eventIdProvider = eventIdProvider;
            _tagCommand = tagCommand;
            _traceBuilder = traceBuilder;
        }

        public override TraceUpdatePlan Create(ref DataflowContext context, TrackingContext tracking, object target)
        {
            if (tracking.IsThisTracked())
            {
                var traceForThis = tracking.GetTraceForThis();
                var topEvent = traceForThis?.TopEvent;
                // Acts only when the receiver's trace has a top event and an events count of zero;
                // otherwise nothing is created.
                if (traceForThis != null && traceForThis.EventsCount == 0 && topEvent != null)
                {
                    if (IsUriFromHttpRequest(topEvent))
                    {
                        var customTagTrace = CreateTraceWithCustomTagsForUriSource(ref context, tracking, target, topEvent);
                        return customTagTrace == null ? null : new TraceUpdatePlan(target, customTagTrace);
                    }

                    var trace = _traceBuilder.Create(Rule, ref context, tracking, _tagCommand);
                    return trace == null ? null : new TraceUpdatePlan(target, trace);
                }
            }
            return null;
        }

        private AssessTrace CreateTraceWithCustomTagsForUriSource(ref DataflowContext context,
            TrackingContext tracking,
            object target,
            AssessEvent topEvent)
        {
            // Only non-empty string results can be narrowed; the Uri itself must be the receiver,
            // since the helper needs its scheme, host and port.
            if (!(target is string targetString) || string.IsNullOrEmpty(targetString))
            {
                return null;
            }

            if (!(context.ThisObject is Uri uri))
            {
                return null;
            }

            var index = _uriSourceTagRangeHelper.FindStart(uri, targetString);
            if (index == -1)
            {
                return null;
            }

            // FindStart may return target.Length, an empty tail, which this check rejects.
            var end = targetString.Length - 1;
            if (index > end)
            {
                return null;
            }

            var tagRanges = topEvent.TagRanges?.TagRangeList;
            if (tagRanges == null)
            {
                return null;
            }

            var tagRangeBuilder = new TagRanges();
            for (var i = 0; i < tagRanges.Count; i++)
            {
                var tagRange = tagRanges[i];
                // A tag that stops at or before the start covers only the part being cut off and
                // is dropped; a stop of -1 is always kept.
                if (tagRange.Stop <= index && tagRange.Stop != -1)
                {
                    continue;
                }

                tagRangeBuilder.AddTagRange(index, end, tagRange.Tag);
            }

            // When every tag was dropped there is nothing left to report, so no trace is made.
            if (!tagRangeBuilder.HasTags())
            {
                return null;
            }

            var methodSnapshot = SnapshotCreator.CaptureMethodCall(ref context, Rule.SigInfo, ShouldCaptureStackTraces, false);
            // The snapshot is updated from the tracking context before the event is built from it,
            // along with the previous traces and a new event id.
            methodSnapshot.UpdateTracked(tracking);
            var @event = AssessEventFactory.CreateForPropagator(Rule,
                                                                methodSnapshot,
                                                                tagRangeBuilder,
                                                                tracking.PreviousTraces,
                                                                _eventIdProvider);
            return new AssessTrace(tracking.PreviousTraces, @event);
        }

        private bool IsUriFromHttpRequest(AssessEvent topEvent)
        {
            // Signatures are compared as exact strings; any other Uri source takes the trace
            // builder path.
            if (topEvent.Signature == "System.Uri System.Web.HttpRequest.get_Url()"
                || topEvent.Signature == "System.Uri System.Web.UnvalidatedRequestValues.get_Url()"
                || topEvent.Signature == "System.Uri System.Net.Http.HttpRequestMessage.get_RequestUri()")
                return true;

            return false;
        }
    }
}
