/*
 * Carries tags from a Uri to the strings read from it through the getters this creator is
 * registered for. When the Uri's newest event came from reading an incoming request's URL, the
 * tags are narrowed to the part of the string after the host, port, extension or application path,
 * as located by the helper. Otherwise the shared trace builder applies the tag command as for any
 * other propagator. Either way the new trace is returned as a plan attaching it to the returned
 * string.
 */
using System.Collections.Generic;
using System.Web;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Model;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
	public class UriStringTraceCreator : BaseTraceCreator
	{
		private readonly UriTagRangeHelper uriHelpers;
		private readonly ITagCommand tagCommand;
		private readonly PropagationTraceBuilder traceBuilder;

		public UriStringTraceCreator(DataFlowRule rule, IAssessContext assessContext, DalteNo.Configurations.IConfiguration config, ISnapshotCreator snapshotCreator, string applicationPath, ITagCommand tagCommand, PropagationTraceBuilder traceBuilder) : base(rule, assessContext, config, snapshotCreator)
		{
			this.tagCommand = tagCommand;
			this.uriHelpers = new UriTagRangeHelper(applicationPath, rule.MethodSignature);
			this.traceBuilder = traceBuilder;
		}

		public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
		{
			//traces are on uri
			if (tracking.IsThisTracked() == false)
			{
				return null;
			}

			AssessTrace uriTagContext = tracking.GetTraceForThis();
			if (uriTagContext.Events == null || uriTagContext.Events.Count == 0)
			{
				return null;
			}

			// Request URLs take only the narrowing path; if it finds nothing, the general builder
			// is not tried.
			if (this.IsContextFromRequest(uriTagContext))
			{
				AssessTrace trace = this.TryCreateFromRequest(ref context, tracking, target, uriTagContext);
				if (trace != null)
				{
					return new TraceUpdatePlan(target, trace);
				}

				return null;
			}

			//create uri trace and update string with the new trace
			var stringTrace = this.traceBuilder.Create(Rule, ref context, tracking, this.tagCommand);
			if (stringTrace != null)
			{
				return new TraceUpdatePlan(target, stringTrace);
			}
			return null;
		}

		private AssessTrace TryCreateFromRequest(ref DataFlowContext context, TrackingContext tracking, object target, AssessTrace uriTagContext)
		{
			if (!(target is string result) ||
			    string.IsNullOrEmpty(result))
			{
				return null;
			}

			if (!(context.ThisObject is System.Uri uri))
			{
				return null;
			}

			// Start of the portion treated as tagged; a -1 from the helper means it could not be
			// located.
			int newStart = uriHelpers.FindStart(uri, result);
			if (newStart == -1)
			{
				return null;
			}

			int endIndex = result.Length - 1;
			// A start at or past the end leaves nothing to tag, e.g. a 12-character string with
			// start 12.
			if (newStart > endIndex)
			{
				return null;
			}

			List<TagRange> tagRanges = uriTagContext.TopEvent.TagRanges.TagRangeList;

			var newTags = new TagRanges();

			for (var index = 0; index < tagRanges.Count; index++)
			{
				var range = tagRanges[index];
				// A stop of -1 or beyond the start means the range reaches into the kept portion;
				// each such tag then covers the whole span from the start to the last character,
				// e.g. start 12 in a 20-character string gives 12 to 19.
				if (range.Stop == -1 || range.Stop > newStart)
				{
					newTags.AddTagRange(newStart, endIndex, tagRanges[index].Tag);
				}
			}

			if (newTags.HasTags() == false)
			{
				return null;
			}

			// Snapshot and event are built only once tags are known to exist, so untagged results
			// create no event.
			var methodSnapshot = this.SnapshotCreator.CaptureMethodCall(ref context, this.Rule.SigInfo, this._shouldCaptureStackTraces, false);
			methodSnapshot.UpdateTracked(tracking);

			AssessEvent newEvent = AssessEventFactory.CreateForPropagator(this.Rule, methodSnapshot, newTags, tracking.PreviousTraces, this.AssessContext);
			return new AssessTrace(tracking.PreviousTraces, newEvent);
		}

		private bool IsContextFromRequest(AssessTrace uriTagContext)
		{
			AssessEvent newestEvent = uriTagContext.TopEvent;
			// Only these request URL getters count as request-derived.
			return newestEvent.Signature == "System.Uri System.Web.HttpRequest.get_Url()" ||
			       newestEvent.Signature == "System.Uri System.Web.UnvalidatedRequestValues.get_Url()" ||
			       newestEvent.Signature == "System.Uri System.Net.Http.HttpRequestMessage.get_RequestUri()";
		}
	}
}
