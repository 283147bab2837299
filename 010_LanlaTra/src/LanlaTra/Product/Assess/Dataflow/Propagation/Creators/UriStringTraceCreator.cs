/*
 * Builds the propagation trace for a string read from a Uri. If the tracked Uri's top event came
 * from an HTTP request URL getter, only the part of the string after the app path is tagged, using
 * that event's tags. Otherwise the work goes to the shared trace builder with the rule's tag
 * command. Either way the result is a plan that attaches the new trace to the returned string, or
 * null when nothing is propagated.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using IConfiguration = DalteNo.Configurations.IConfiguration;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Creators {
	public class UriStringTraceCreator : BaseTraceCreator {
		private readonly UriSourceTagRangeHelper _uriSourceTagRangeHelper;
		private readonly IEventIdProvider _eventIdProvider;
		private readonly ITagCommand _tagCommand;
		private readonly IPropagationTraceBuilder _traceBuilder;

		public UriStringTraceCreator(
			DataflowRule rule,
			IThreadDataContainer threadDataContainer,
			IEventIdProvider eventIdProvider,
			IConfiguration config,
			ISnapshotCreator snapshotCreator,
			string applicationPath,
			ITagCommand tagCommand,
			IPropagationTraceBuilder traceBuilder
		) : base(rule, threadDataContainer, config, snapshotCreator){
			_uriSourceTagRangeHelper = new UriSourceTagRangeHelper(applicationPath);
			_eventIdProvider = eventIdProvider;
			_tagCommand = tagCommand;
			_traceBuilder = traceBuilder;
		}

		public override TraceUpdatePlan Create(ref DataflowContext context, TrackingContext tracking, object target) {
			// An untracked Uri, or one whose trace has no events, yields no plan, so the string
			// stays untagged.
			if (!tracking.IsThisTracked()) {
				return null;
			}

			AssessTrace trace = tracking.GetTraceForThis();
			AssessEvent topEvent = trace?.TopEvent;
			if ((trace == null) || (trace.EventsCount == 0) || (topEvent == null)) {
				return null;
			}

			// We need to handle the Uri coming from a HttpRequest/UnvalidatedRequestValues separately.
			if (IsUriFromHttpRequest(topEvent)) {
				AssessTrace uriTrace = CreateTraceWithCustomTagsForUriSource(ref context, tracking, target, topEvent);
				if (uriTrace == null) {
					return null;
				}

				return new TraceUpdatePlan(target, uriTrace);
			}

			AssessTrace assessTrace = _traceBuilder.Create(Rule, ref context, tracking, _tagCommand);
			if (assessTrace == null) {
				return null;
			}

			return new TraceUpdatePlan(target, assessTrace);
		}

		private AssessTrace CreateTraceWithCustomTagsForUriSource(ref DataflowContext context, TrackingContext tracking, object target, AssessEvent topEvent) {
			var uriString = target as string;
			if (string.IsNullOrEmpty(uriString)) {
				return null;
			}

			if (!(context.ThisObject is Uri uri)) {
				return null;
			}

			int start = _uriSourceTagRangeHelper.FindStart(uri, uriString);
			if (start == -1) {
				return null;
			}

			// Stop is the inclusive last index. A start equal to the length, which FindStart
			// allows, leaves an empty tail and so no trace.
			int stop = uriString.Length - 1;
			if (start > stop) {
				return null;
			}

			var newTags = new TagRanges();
			List<TagRange> ranges = topEvent.TagRanges?.TagRangeList;
			if (ranges == null) {
				return null;
			}

			for (int index = 0; index < ranges.Count; index++) {
				TagRange tagRange = ranges[index];
				// Each source tag that is open-ended (stop -1) or ends after the start is copied
				// over the whole start..stop span, not over its own range. E.g. start 5 on a
				// 20-character string gives the range 5..19 for each such tag.
				if ((tagRange.Stop == -1) || (tagRange.Stop > start)) {
					TagRange range = ranges[index];
					newTags.AddTagRange(start, stop, range.Tag);
				}
			}

			if (!newTags.HasTags()) {
				return null;
			}

			// The snapshot records this call and folds in the current tracking before the event is
			// built from the previous traces and the new tags.
			MethodSnapshot methodSnapshot = SnapshotCreator.CaptureMethodCall(ref context, Rule.SigInfo, ShouldCaptureStackTraces, false);
			methodSnapshot.UpdateTracked(tracking);
			AssessEvent topAssessEvent = AssessEventFactory.CreateForPropagator(Rule, methodSnapshot, newTags, tracking.PreviousTraces, _eventIdProvider);
			return new AssessTrace(tracking.PreviousTraces, topAssessEvent);
		}

		private bool IsUriFromHttpRequest(AssessEvent topEvent) {
			if (topEvent.Signature == "System.Uri System.Web.HttpRequest.get_Url()"
			    || topEvent.Signature == "System.Uri System.Web.UnvalidatedRequestValues.get_Url()"
			    || topEvent.Signature =="System.Uri System.Net.Http.HttpRequestMessage.get_RequestUri()") {
				return true;
			}
			return false;
		}
	}
}
