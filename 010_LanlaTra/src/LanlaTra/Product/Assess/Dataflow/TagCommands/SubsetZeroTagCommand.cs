using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
	/// <summary>
	/// TagCommand for subsetting on target to the range [parameter0 .. max tag stop]
	/// </summary>
	public class SubsetZeroTagCommand : ITagCommand
	{
		// The source objects from policy
		private readonly DataPointer[] _sources;

		/// <summary>
		/// Sources choose which trace supplies tags; null or empty falls back to this object.
		/// </summary>
		public SubsetZeroTagCommand(DataPointer[] sources)
		{
			_sources = sources;
		}

		/// <summary>
		/// Use for subsetting the target.
		/// </summary>
		public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
		{
			var traceContext = GetThisOrTopParamTrace();
			if (traceContext is null)
			{
				return null;
			}

			// Get start offset parameter1
			var startOffsetObj = context.ParamArray[0];
			if (startOffsetObj is null)
			{
				return null;
			}

			// Return null if out of bounds
			var startOffsetParameter1 = (int)startOffsetObj;
			// A negative start returns null; a start past the last tagged character is not checked
			// here.
			if (startOffsetParameter1 < 0)
			{
				return null;
			}
            
			// Get max stop from input.tagRanges
			var inputTagRanges = traceContext.TopEvent.TagRanges;
			if (inputTagRanges is null)
			{
				return null;
			}

			var rangeList = inputTagRanges.TagRangeList;
			if (rangeList is null)
			{
				return null;
			}

			// Find the max stop
			int maxStop = -1;
			// Only Stop is inspected, since the subset always runs from the start parameter to the
			// end of the last tagged character.
			foreach (var tagRange in rangeList)
			{
				if (tagRange.Stop > maxStop)
					maxStop = tagRange.Stop;
			}

			// Return null when there is no tag range.
			if (maxStop <= -1)
			{
				// An empty range list leaves maxStop at -1, so no subset is taken.
				return null;
			}

			// Normalize stop from [0 ... (inputString.Length - 1)] to [1 ... inputString.Length]
			var stopOffsetParameter2 = maxStop + 1;

			// Subset the range
			var tagRanges = new TagRanges();
			// Count is end minus start; example: start 3 with max stop 9 gives a count of 10 - 3 =
			// 7.
			tagRanges.Subset(traceContext.TopEvent.TagRanges, startOffsetParameter1, (stopOffsetParameter2 - startOffsetParameter1));
			return tagRanges;

			// Get the parameter trace (either top or specific) where we can get tag information from
			AssessTrace GetThisOrTopParamTrace()
			{
				// Source[0] is the parameter index to get, or 'this' for this object
				if (_sources?.Length > 0)
				{
					// Only the first source is used; any non-parameter type reads from this
					// object.
					return _sources[0].Type switch
					{
						DataPointerType.Parameter => tracking.GetTraceForParameter(_sources[0].ParameterIndex),
						_ => tracking.GetTraceForThis(),
					};
				}

				return tracking.GetTraceForThis();
			}
		}
	}
}
