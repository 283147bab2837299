/*
 * Tags the part of a traced value that starts at the index given in parameter 0 and runs to the
 * end of its tagged text. The value is the first source when that source is a parameter, otherwise
 * the receiver. It returns null when there is no trace, the index is null or negative, or there
 * are no tag ranges.
 */
using System;
using System.Collections.Generic;
using LanlaTra.EndUser.Assess.IL;
using LanlaTra.Model.Trace;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.TagCommands
{
	public class SubsetZeroTagCommand : ITagCommand
	{
		private readonly DataPointer[] _sources;

		public SubsetZeroTagCommand(DataPointer[] sources)
		{
			_sources = sources;
		}

		public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
		{
			AssessTrace trace;

			// Only the first source is looked at; a missing or non-parameter first source falls
			// back to the receiver's trace.
			if (_sources != null && _sources.Length > 0)
			{
				if (_sources[0].Type == DataPointerType.Parameter)
				{
					trace = tracking.GetTraceForParameter(_sources[0].ParameterIndex);
				}
				else
				{
					trace = tracking.GetTraceForThis();
				}
			}
			else
			{
				trace = tracking.GetTraceForThis();
			}

			if (trace == null)
			{
				return null;
			}

			if (context.ParamArray[0] == null)
			{
				return null;
			}

			// Unboxing cast, so parameter 0 must be a boxed int.
			var index = (int)context.ParamArray[0];
			if (index < 0)
			{
				return null;
			}

			List<TagRange> tagRangeList = trace.TopEvent.TagRanges?.TagRangeList;
			if (tagRangeList == null)
			{
				return null;
			}

			// End is the highest Stop of any range. With ranges stopping at 4 and 9 and an index
			// of 3, Subset gets 3 and 9 + 1 - 3 = 7.
			int end = -1;
			foreach (TagRange tagRange in tagRangeList)
			{
				if (tagRange.Stop > end)
				{
					end = tagRange.Stop;
				}
			}

			// Stays at -1 only when the list is empty or every Stop is negative.
			if (end <= -1)
			{
				return null;
			}

			TagRanges tagRanges = new TagRanges();
			tagRanges.Subset(trace.TopEvent.TagRanges, index, end + 1 - index);
			return tagRanges;
		}
	}
}
