using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
	/// <summary>
	/// Taints specified subset range with parameter zero tags for Read() method, where the
	///  metadata corresponds to the (offset, count).
	/// Metadata is an array of Longs, where:
	///  [0] = long offset
	///  [1] = long count
	///  
	/// Used with FieldReadAccessor (Reader methods).
	/// </summary>
	public class SubsetParameterZeroOneMetadataTagCommand : ITagCommand
	{
		/// <summary>
		/// Execute the Subset onParameterZero command
		/// </summary>
		public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
		{
			// Get the parameter zero trace and return the coresponding tag ranges
			var paramZeroTrace = tracking.GetTraceForThis();
			// The while loop runs at most once; it acts as an if with an early break.
			while (paramZeroTrace != null)
			{
				// Only a two-element long array is accepted; any other metadata shape yields null
				// rather than a guessed range.
				if ((context.Metadata is long[] metadata) &&
					(metadata.Length == 2))
				{
					var tagRanges = new TagRanges();
					// The casts truncate silently if the long values exceed int range.
					var offset = (int)metadata[0];
					var subsetCount = (int)metadata[1];
					tagRanges.Subset(paramZeroTrace.TopEvent.TagRanges, offset, subsetCount);
					return tagRanges;
				}
				break;
			}
			return null;
		}
	}
}
