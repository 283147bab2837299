/*
 * Takes a subset of the receiver's tag ranges, with the two bounds read from call parameters 0 and
 * 1. It returns null only when the receiver has no trace.
 */
using System;
using LanlaTra.Model.Trace;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.TagCommands
{
	public class SubsetParameterZeroOneTagCommand : ITagCommand
	{
		public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
		{
			AssessTrace trace = tracking.GetTraceForThis();
			if (trace == null)
			{
				return null;
			}

			TagRanges tagRanges = new TagRanges();
			// These are unboxing casts, so each parameter must be a boxed int; a null or a boxed
			// long throws here.
			var index0 = (int)context.ParamArray[0];
			var index1 = (int)context.ParamArray[1];
			tagRanges.Subset(trace.TopEvent.TagRanges, index0, index1);
			return tagRanges;
		}
	}
}
