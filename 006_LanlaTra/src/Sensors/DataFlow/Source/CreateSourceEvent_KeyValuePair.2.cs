/*
 * Turns each entry of a string key/value collection into tracked source strings, one for the key
 * and one for the value. Key events are marked as query parameters, and both events take the key
 * as their source name. AddSourceForString does the work for one string. It creates a source event
 * and registers its trace unless the string is empty, matches the intern heuristic, is already
 * traced, or the call stack matches the rule's blacklist.
 */
using System;
using System.Collections.Generic;
using DalteNo.Policy;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.DataFlow;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using LanlaTra.Utilities;

namespace LanlaTra.Sensors.DataFlow.Source
{
	public class CreateSourceEvent_KeyValuePair : ICreateSourceEvent
	{
		public AssessEvent[] ExecuteSensorEventLogic(SourceRule rule, ref DataFlowContext context, IAssessContext assessContext)
		{
			var val = context.GetSpecifiedObject(rule.Target);

			if (val == null)
				return null;

			var dict = val as IEnumerable<KeyValuePair<string, string>>;

			if (dict == null)
				return null;

			foreach (var p in dict)
			{
				// Entries with a null or empty key are skipped whole, so their values are never
				// tracked either.
				if (string.IsNullOrEmpty(p.Key))
					continue;

				var keyEvent = AddSourceForString(rule, assessContext, ref context, p.Key);

				if (keyEvent != null)
				{
					keyEvent.InputOriginSourceType = InputOriginSourceType.QueryParam;
					keyEvent.InputOriginSourceName = p.Key;
				}

				// The value event gets the key as its source name, but no origin type is set on it
				// here.
				var valEvent = AddSourceForString(rule, assessContext, ref context, p.Value);

				if (valEvent != null)
				{
					valEvent.InputOriginSourceName = p.Key;
				}
			}

			// Returns null even when events were made, because results are recorded only through
			// the trace map.
			return null;
		}

		public static AssessEvent AddSourceForString(SourceRule rule, IAssessContext assessContext, ref DataFlowContext context, string val)
		{
			//
			// Ignore empty strings, cannot be a source
			//
			if (string.IsNullOrEmpty(val))
				return null;

			//
			// if the string matches intern heuristic (is of length 0 or 1)
			// AND the string has not already been interned by dotnet,
			// ignore
			//
			if (IgnoreInternedStringHeuristic.DoesStringMatchInternHeuristic(val))
				return null;

			AssessTrace trace;

			// A string that is already traced keeps its existing trace and gets no second source
			// event.
			if (assessContext.TraceMap.TryGetValue(val, out trace))
			{
				return null;
			}

			if (rule.StackBlacklist.Matches(context.StackTrace))
				return null;

			// Passes the last index of the string, for example 2 for "abc".
			TagRanges tranges = SourceTraceHelper.CreateTagRanges(rule, val.Length - 1);

			AssessEvent assessEvent = SourceTraceHelper.CreateSourceEvent(rule, ref context, val, assessContext);

			// Clears the hash-code flag only on the snapshot slot that the rule targets.
			switch (rule.Target.Type)
			{
				case DataPointerType.ReturnField:
					assessEvent.ReturnField.NeedsHashCodeAppended = false;
					break;
				case DataPointerType.This:
					assessEvent.ThisObject.NeedsHashCodeAppended = false;
					break;
				case DataPointerType.Parameter:
					assessEvent.Args[rule.Target.ParameterIndex].NeedsHashCodeAppended = false;
					break;
			}

			SourceTraceHelper.AddSourceTrace(val, assessEvent, tranges, assessContext);

			return assessEvent;
		}
	}
}
