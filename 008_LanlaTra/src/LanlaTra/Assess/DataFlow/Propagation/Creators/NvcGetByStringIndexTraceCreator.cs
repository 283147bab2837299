using System;
using System.Collections.Generic;
using LanlaTra.Adapter;
using LanlaTra.Assess.DataFlow.Common;
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Assess.DataFlow.Trust;
using LanlaTra.Common.Manifest;
using LanlaTra.Logging;
using LanlaTra.Model.Trace;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.TagCommands;
using DalteNo.TeamServerMessages.Finding.Event;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
	/// <summary>
	/// Sensor for <see cref="System.Collections.Specialized.NameValueCollection.get_Item(string)"/>.  
	/// Handles calls on <see cref="System.Web.HttpRequest.get_ServerVariables"/> specially and
	/// otherwise takes the input origin from the collection's own event.
	/// </summary>
	public class NvcGetByStringIndexTraceCreator : SingleTargetTraceCreator
	{
		private readonly IAssessContext _assessContext;
		private const string RequestServerVariablesSig = "System.Collections.Specialized.NameValueCollection System.Web.HttpRequest.get_ServerVariables()";
		private const string ServerVariableHttpHeaderPrefix = "HTTP_";
		private const string ServerVariableQueryString = "QUERY_STRING";

		/// <summary>
		/// Initializes a new instance of the <see cref="NvcGetByStringIndexTraceCreator"/> class.
		/// </summary>
		public NvcGetByStringIndexTraceCreator(PropagatorRule rule, ITagCommand tagCommand, IPropagationTraceBuilder traceBuilder, IAssessContext assessContext)
			: base(rule, tagCommand, traceBuilder)
		{
			_assessContext = assessContext;
		}

		public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
		{
			var trace = TraceBuilder.Create(Rule, ref context, tracking, TagCommand);

			// Returning null leaves the target untracked for this call.
			if (trace == null || trace.Events.Count == 0 || trace.TopEvent == null)
			{
				return null;
			}

			// Assumes at least two events. The one just below the top is read as the event of the
			// collection the indexer was called on.
			var serverVariablesMethodEvent = trace.Events[trace.Events.Count - 2];

			var keyName = context.ParamArray[0] as string;

			// A null or non-string key skips the server-variable handling and falls through to the
			// collection's own origin.
			if (serverVariablesMethodEvent.Signature == RequestServerVariablesSig && keyName != null)
			{
				// The match is exact and case-sensitive. Other server variables that lack the
				// prefix also fall through.
				if (keyName == ServerVariableQueryString)
				{
					trace.TopEvent.InputOriginSourceType = InputOriginSourceType.QUERYSTRING;

					return new TraceUpdatePlan(target, trace);
				}
				else if (keyName.StartsWith(ServerVariableHttpHeaderPrefix))
				{
					return CreatePlanForHeaderServerVariable(trace.TopEvent, keyName, trace, target);
				}
			}

			// The indexer result inherits the collection's origin type and uses the key as its
			// source name.
			trace.TopEvent.InputOriginSourceType = serverVariablesMethodEvent.InputOriginSourceType;
			trace.TopEvent.InputOriginSourceName = keyName;

			AddInputSourcesToContext(trace.TopEvent, keyName);

			// Only header origins change tags. Every other origin keeps its tag ranges unchanged.
			switch (serverVariablesMethodEvent.InputOriginSourceType)
			{
				case InputOriginSourceType.HEADER:
					{
						if (!string.Equals(keyName, "Referer", StringComparison.OrdinalIgnoreCase))
						{
							// for now, if we are not referrer, we must be trusted, and remove the CROSS_SITE tag if present
							trace.TopEvent.TagRanges.TagRangeList.RemoveAll(tr => tr.Tag == "CROSS_SITE");
						}

						break;
					}
			}

			return new TraceUpdatePlan(target, trace);
		}

		private void AddInputSourcesToContext(AssessEvent nvcGetEvent, string keyName)
		{
			// One list per origin type is shared across requests, so adds are locked. The Contains
			// check keeps each name listed once.
			var sourcesList = _assessContext.InputSources.GetOrAdd(nvcGetEvent.InputOriginSourceType, _ => new List<string>());

			lock (sourcesList)
			{
				if (!sourcesList.Contains(keyName))
				{
					sourcesList.Add(keyName);
				}
			}
		}

		private TraceUpdatePlan CreatePlanForHeaderServerVariable(AssessEvent nvcGetEvent, string keyName, AssessTrace trace, object target)
		{
			// Strips the server-variable prefix, so "HTTP_USER_AGENT" is recorded under the header
			// name "USER_AGENT".
			keyName = keyName.Remove(0, ServerVariableHttpHeaderPrefix.Length);

			nvcGetEvent.InputOriginSourceType = InputOriginSourceType.HEADER;
			nvcGetEvent.InputOriginSourceName = keyName;

			AddInputSourcesToContext(nvcGetEvent, keyName);

			// Case-insensitive here, like the "Referer" match on a header collection's own
			// key in Create.
			if (!string.Equals(keyName, "Referer", StringComparison.OrdinalIgnoreCase))
			{
				// currently all HEADERS go through HttpRequest.get_ServerVariables.
				// for now, if we are not referrer, we must be trusted, and remove the CROSS_SITE tag if present
				nvcGetEvent.TagRanges.TagRangeList.RemoveAll(tr => tr.Tag == "CROSS_SITE");
			}

			return new TraceUpdatePlan(target, trace);
		}
	}
}
