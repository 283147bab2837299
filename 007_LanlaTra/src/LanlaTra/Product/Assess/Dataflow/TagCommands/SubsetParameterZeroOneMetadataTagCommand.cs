/*
 * Takes a subset of the receiver's tag ranges, using two values stored in context.Metadata instead
 * of the call's arguments. It returns null when there is no trace for the receiver or the metadata
 * is not exactly two longs.
 */
using LanlaTra.Model.Trace;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.TagCommands
{
	public class SubsetParameterZeroOneMetadataTagCommand : ITagCommand
	{
		public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
		{
			AssessTrace trace = tracking.GetTraceForThis();
			if (trace == null)
			{
				return null;
			}

			var parameters = context.Metadata as long[];
			if (parameters == null || parameters.Length != 2)
			{
				return null;
			}

			TagRanges tagRanges = new TagRanges();
			// The metadata holds longs; they are narrowed to int with an unchecked cast before
			// being passed to Subset.
			var index0 = (int)parameters[0];
			var index1 = (int)parameters[1];
			tagRanges.Subset(trace.TopEvent.TagRanges, index0, index1);
			return tagRanges;
		}
	}
}
