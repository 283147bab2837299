/*
 * Builds a propagation trace for a string-keyed lookup and labels its top event with the previous
 * event's source type and with the key as source name. The key is also recorded, once, in a
 * per-type list of input sources shared through the assess context. For header sources other than
 * Referer the top event's CROSS_SITE tag ranges are removed. Null is returned when no trace, or
 * one with fewer than two events, is built.
 */
using System;
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
	public class NVCGetByStringIndexTraceCreator : SingleTargetTraceCreator
	{
		private readonly IAssessContext _assessContext;

		public NVCGetByStringIndexTraceCreator(PropagatorRule rule, ITagCommand tagCommand,
			IPropagationTraceBuilder traceBuilder, IAssessContext assessContext)
			: base(rule, tagCommand, traceBuilder)
		{
			_assessContext = assessContext;
		}

		public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
		{
			var trace = TraceBuilder.Create(Rule, ref context, tracking, TagCommand);
			if (trace == null || trace.Events.Count < 2)
			{
				return null;
			}

			// This reads the event before the top one, so the trace needs at least two events.
			AssessEvent lastEvent = trace.Events[trace.Events.Count - 2];
			AssessEvent currEvent = trace.TopEvent;
			// The first call argument is the key; a non-string argument gives null, which is still
			// stored and recorded.
			var paramValue = context.ParamArray[0] as string;

			currEvent.InputOriginSourceType = lastEvent.InputOriginSourceType;
			currEvent.InputOriginSourceName = paramValue;

			var inputType = _assessContext.InputSources.GetOrAdd(currEvent.InputOriginSourceType,
				type => new List<string>());

			// The list is shared through the assess context, so reads and adds are locked together
			// to keep each key once.
			lock (inputType)
			{
				if (!inputType.Contains(paramValue))
				{
					inputType.Add(paramValue);
				}
			}

			// E.g. a header read with key "Cookie" loses CROSS_SITE ranges, while "Referer" keeps
			// them.
			if (lastEvent.InputOriginSourceType == InputOriginSourceType.HEADER && paramValue != "Referer")
			{
				currEvent.TagRanges.TagRangeList.RemoveAll(tr => tr.Tag == "CROSS_SITE");
			}

			return new TraceUpdatePlan(target, trace);
		}
	}
}
