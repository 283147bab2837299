/*
 * Builds taint traces for each string in an array read from a NameValueCollection whose own trace
 * carries tags. Create checks the collection's trace and the result array, then resolves the key
 * name from the call's first argument. Every non-empty element then gets a trace whose tags,
 * copied from the collection's top event, cover the whole element. Xss tags are dropped for header
 * sources other than Referer, and digit-only values from server variables get no trace.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using NLog;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Creators
{							
	public class StringArrayFromNvcTraceCreator: BaseTraceCreator
	{
		/// <summary>
		/// Set when the indexer type given to the constructor is the full name of string, so
		/// GetKeyName reads the key straight from the first argument. _byInt selects lookup by
		/// position, and if neither is set the key name stays null.
		/// </summary>
		private readonly bool _byString;
		private readonly bool _byInt;
		private readonly IEventIdProvider _eventIdProvider;
		private readonly IStackTraceCache _stackTraceCache;

		public StringArrayFromNvcTraceCreator(DataFlowRule rule, IThreadDataContainer threadDataContainer, IEventIdProvider eventIdProvider, IConfiguration config, ISnapshotCreator snapshotCreator, IStackTraceCache stackTraceCache, string indexType): 
			base(rule, threadDataContainer, config, snapshotCreator)
		{
			_byString = indexType == typeof(string).FullName;
			_byInt = indexType == typeof(int).FullName;
			_eventIdProvider = eventIdProvider;
			_stackTraceCache = stackTraceCache;
		}

		/// <summary>
		/// Returns null, so no update is made, when the collection has no trace, its top event has
		/// no tags, the result is not a string array or there is no instance. The plan can still be
		/// empty if every element is skipped.
		/// </summary>
		public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
		{			
			var traceForThis = tracking.GetTraceForThis();
			if (traceForThis == null)
			{
				return null;
			}

			var tags = traceForThis.TopEvent;
			if (tags == null || tags.TagRanges?.HasTags() != true)
			{
				return null;
			}
			
			if (!(target is string[] newMembers))
			{
				return null;
			}

			if (context.ThisObject == null)
			{
				return null;
			}

			var sourceTags = tags.TagRanges.TagRangeList;
			var sourceType = tags.InputOriginSourceType;
			var isServerVariable = sourceType == InputOriginSourceType.SERVER_VARIABLE;
			var keyName = GetKeyName(context);
			var shouldXssTagsBeIncluded = ShouldXssTagsBeIncluded(sourceType, keyName);

			// One snapshot of the collection and its arguments is shared by every element's event;
			// only the result object differs per element.
			var thisObject = SnapshotCreator.CreateObject(context.ThisObject, Rule.SigInfo?.ClassType);
			thisObject.Tracked = true;
			var args = SnapshotCreator.CreateArgs(context.ParamArray, Rule.SigInfo?.ParameterTypes);
			var plan = new TraceUpdatePlan();
			
			for (var i = 0; i < newMembers.Length; i++)
			{
				var newMember = newMembers[i];
				if (string.IsNullOrEmpty(newMember))
				{
					continue;
				}

				// Digit-only values from server variables, such as "8080", get no trace; every
				// other non-empty element does.
				if (!isServerVariable || !_isNumeric.IsMatch(newMember))
				{
					var tagRanges = CreateTagRanges(newMember, sourceTags, shouldXssTagsBeIncluded);
					var method = CaptureMethodSnapshot(context, newMember, thisObject, args);
					var evt = CreatePropagationEvent(tracking, method, tagRanges, sourceType, keyName);
					var trace = new AssessTrace(tracking.PreviousTraces, evt);
					plan.AddTrace(newMember, trace);
				}
			}

			return plan;
		}

		private AssessEvent CreatePropagationEvent(TrackingContext tracking, MethodSnapshot method, TagRanges tags, InputOriginSourceType sourceType, string keyName)
		{
			var evt = new AssessEvent(method, _eventIdProvider.GetNewEventId(), tracking.PreviousTraces, Rule)
			{
				TagRanges = tags,
				InputOriginSourceType = sourceType,
				InputOriginSourceName = keyName
			};
			evt.AddOperationProperty(Rule.Operation);
			return evt;
		}
		
		private MethodSnapshot CaptureMethodSnapshot(DataFlowContext context, string s, SensorClrObject thisObject, SensorClrObject[] args)
		{
			var resultObject = SnapshotCreator.CreateObject(s);
			var stacktrace = ShouldCaptureStackTraces ? context.GetStackTrace(_stackTraceCache) : null;
			return new MethodSnapshot(thisObject, args, resultObject, context.TimeUtcTicks, stacktrace);
		}

		private TagRanges CreateTagRanges(string s, List<TagRange> sourceTags, bool shouldIncludeXssTags)
		{
			var to = new TagRanges();
			// Each kept tag covers the whole element with an inclusive end: for "abc", end is 2
			// and the range is 0..2. Positions from the source tag ranges are not carried over.
			var end = s.Length - 1;
			for (var i = 0; i < sourceTags.Count; i++)
			{
				var sourceTagRange = sourceTags[i];
				var tag = sourceTagRange.Tag;
				if (!ShouldIncludeTag(tag, shouldIncludeXssTags))
				{
					continue;
				}

				to.AddTagRange(0, end, tag);
			}

			return to;
		}
		
		private string GetKeyName(DataFlowContext context)
		{
			string name = null;
			if (_byString)
			{
				name = context.ParamArray[0] as string;
			}
			else if (_byInt)
			{
				// With an int index the key is read from the collection's Keys at that position,
				// so argument 1 gives the second key.
				var index = Convert.ToInt32(context.ParamArray[0]);
				name = ((NameValueCollection) context.ThisObject)?.Keys[index];
			}
			return name;
		}
		
		/// <summary>
		/// Xss tags are kept for every source except headers, and for headers only when the key is
		/// Referer, compared ignoring case.
		/// </summary>
		[SuppressMessage("ReSharper", "InconsistentNaming")]
		private bool ShouldXssTagsBeIncluded(InputOriginSourceType sourceType, string keyName) =>
			sourceType != InputOriginSourceType.HEADER || string.Equals(keyName, "Referer", StringComparison.OrdinalIgnoreCase);


		private bool ShouldIncludeTag(EventTag tag, bool shouldIncludeXssTags) =>
			tag != EventTag.Xss || shouldIncludeXssTags;
		
		/// <summary>
		/// Matches strings of one or more ASCII digits; an empty string does not match.
		/// </summary>
		private static readonly Regex _isNumeric = new Regex("^[0-9]+$", RegexOptions.Compiled);
	}
}
