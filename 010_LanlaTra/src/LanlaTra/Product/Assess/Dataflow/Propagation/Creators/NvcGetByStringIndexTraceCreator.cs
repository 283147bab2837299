/*
 * Builds a propagation trace for a string-keyed lookup on a name-value collection and labels its
 * top event with where the value came from. Create asks the shared trace builder for a trace,
 * reads the event just before the last one in its snapshot, and takes the lookup key from the
 * first call argument. Server-variable lookups are handled apart: QUERY_STRING is marked as
 * query-string input, and keys with the HTTP_ prefix are treated as headers. Other lookups copy
 * the earlier event's source type, record the key among the thread's input sources, and for header
 * sources hand the tag ranges to the filter.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using PropagatorRule = LanlaTra.Instrumentation.Policy.Dataflow.PropagatorRule;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Creators
{
	public class NvcGetByStringIndexTraceCreator : SingleTargetTraceCreator
	{
		// Ref: https://msdn.microsoft.com/en-us/library/system.web.httprequest.servervariables(v=vs.110).aspx
		private const string RequestServerVariablesSig = "System.Collections.Specialized.NameValueCollection System.Web.HttpRequest.get_ServerVariables()";

		private const string ServerVariableHttpHeaderPrefix = "HTTP_";
		private const string ServerVariableQueryString = "QUERY_STRING";

		private readonly IThreadDataContainer _threadDataContainer;
		private readonly INvcPropagationTagFilter _nvcPropagationTagFilter;

		public NvcGetByStringIndexTraceCreator(PropagatorRule rule, ITagCommand tagCommand,
											   IPropagationTraceBuilder traceBuilder, IThreadDataContainer threadDataContainer,
											   INvcPropagationTagFilter nvcPropagationTagFilter) : base(rule, tagCommand, traceBuilder)
		{
			_threadDataContainer = threadDataContainer;
			_nvcPropagationTagFilter = nvcPropagationTagFilter;
		}

		public override TraceUpdatePlan Create(ref DataflowContext context, TrackingContext tracking, object target)
		{

			var trace = TraceBuilder.Create(Rule, ref context, tracking, TagCommand);
			if (trace == null)
			{
				return null;
			}
			var events = trace.GetEventsSnapshot();

			// At least two events are needed because the lookup's source is read from the
			// second-to-last entry, and a null top event leaves nothing to label, so no plan is
			// made in either case.
			if (events.Count == 0 || trace.TopEvent == null || events.Count < 2)
			{
				return null;
			}
			var nvcGetEvent = events[events.Count - 2];
			// Null when the first argument is not a string, which skips the server-variable branch
			// and, through the null check in AddInputSourcesToContext, the input-source recording.
			string getterParameter = context.ParamArray[0] as string;

			if (nvcGetEvent.Signature == RequestServerVariablesSig && getterParameter != null)
			{
				// If it's QUERY_STRING set QueryString InputOriginSourceType and exit
				if (getterParameter == ServerVariableQueryString)
				{
					trace.TopEvent.InputOriginSourceType = InputOriginSourceType.QUERYSTRING;
					return new TraceUpdatePlan(target, trace);
				}

				// Headers are all prefixed with HTTP_ https://msdn.microsoft.com/en-us/library/ms524602(v=vs.90).aspx
				if (getterParameter.StartsWith(ServerVariableHttpHeaderPrefix))
				{
					return CreatePlanForHeaderServerVariable(trace.TopEvent, getterParameter, trace, target);
				}
			}

			// The top event takes the source type of the event before it, and the key becomes its
			// source name.
			trace.TopEvent.InputOriginSourceType = nvcGetEvent.InputOriginSourceType;
			trace.TopEvent.InputOriginSourceName = getterParameter;
			AddInputSourcesToContext(trace.TopEvent, getterParameter);

			// Only header sources are filtered here; server-variable headers were already filtered
			// in CreatePlanForHeaderServerVariable and returned early.
			if (nvcGetEvent.InputOriginSourceType == InputOriginSourceType.HEADER && trace.TopEvent.TagRanges != null)
			{
				_nvcPropagationTagFilter.FilterHeaderTagRanges(getterParameter, trace.TopEvent.TagRanges.TagRangeList);
			}

			return new TraceUpdatePlan(target, trace);
		}

		private void AddInputSourcesToContext(AssessEvent nvcGetEvent, string keyName)
		{
			if (keyName == null)
			{
				return;
			}
			var threadData = _threadDataContainer.ThreadData;
			if (threadData.AssessContext == null)
			{
				return;
			}
			var inputSources = threadData.AssessContext.InputSources;
			// One key list per source type is created on first use; the lock below makes the
			// contains-then-add step one unit for any code locking the same list, so each key is
			// stored once.
			List<string> keysList = inputSources.GetOrAdd(nvcGetEvent.InputOriginSourceType, _ => new List<string>());
			if (keysList == null)
			{
				return;
			}
			lock (keysList)
			{
				if (!keysList.Contains(keyName))
				{
					keysList.Add(keyName);
				}
			}
		}

		private TraceUpdatePlan CreatePlanForHeaderServerVariable(AssessEvent nvcGetEvent, string keyName, AssessTrace trace, object target)
		{
			// Strips the prefix, so HTTP_CONTENT_LENGTH becomes CONTENT_LENGTH, which the filter
			// matches against Content_Length ignoring case and so drops LimitedChars tags.
			keyName = keyName.Remove(0, ServerVariableHttpHeaderPrefix.Length);
			nvcGetEvent.InputOriginSourceName = keyName;
			nvcGetEvent.InputOriginSourceType = InputOriginSourceType.HEADER;
			AddInputSourcesToContext(nvcGetEvent, keyName);
			if (nvcGetEvent.TagRanges != null)
			{
				_nvcPropagationTagFilter.FilterServerVariableTagRanges(keyName, nvcGetEvent.TagRanges.TagRangeList);
			}
			return new TraceUpdatePlan(target, trace);
		}
	}
}
