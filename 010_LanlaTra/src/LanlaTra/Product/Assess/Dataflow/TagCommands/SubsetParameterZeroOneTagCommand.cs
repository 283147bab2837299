using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{	
	/// <summary>
	/// Taints specified subset range with parameter zero tags
	/// Used for char[], byte[] readers.
	/// </summary>
	public class SubsetParameterZeroOneTagCommand : ITagCommand
	{
		/// <summary>
		/// Execute the Subset onParameter command
		/// </summary>
		public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
		{
			// Get the parameter zero trace and return the coresponding tag ranges
			var paramZeroTrace = tracking.GetTraceForThis();
			// Runs at most once; it acts as an if on the trace.
			while (paramZeroTrace != null)
			{
				// Taints specified subset range with parameter zero tags
				// Paramters are (offset, subsetCount) offset  = arg1, subsetCount = arg2 
				var tagRanges = new TagRanges();
				// Assumes parameters 0 and 1 are boxed ints; any other type throws
				// InvalidCastException.
				var offset = (int)context.ParamArray[0];
				var subsetCount = (int)context.ParamArray[1];
				tagRanges.Subset(paramZeroTrace.TopEvent.TagRanges, offset, subsetCount);
				return tagRanges;
			}
			return null;
		}
	}
}
