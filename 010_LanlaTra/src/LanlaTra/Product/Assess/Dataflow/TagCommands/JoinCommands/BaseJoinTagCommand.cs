using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands.JoinCommands
{
    /// <summary>
    /// TagCommand for joining, with or without separator
    /// </summary>
    public abstract partial class BaseJoinTagCommand : ITagCommand
	{
		/// <summary>
		/// Position of the string array among the method parameters; also used to look up
		/// per-element traces.
		/// </summary>
		private readonly int _collectionParameterIndex;

		public abstract TagRanges Execute(ref DataflowContext context, TrackingContext tracking);

		protected BaseJoinTagCommand(int collectionParameterIndex)
		{
			_collectionParameterIndex = collectionParameterIndex;
		}

		protected string[] GetStringArrayParameter(ref DataflowContext context)
		{
			// A non-array or differently typed argument yields null rather than throwing.
			return context.ParamArray[_collectionParameterIndex] as string[];
		}

		/// <summary>
		/// Tags from each element are shifted by the running offset; example: elements "ab" and
		/// "cd" with separator length 1 put the second element's tags at 3..4.
		/// </summary>
		protected TagRanges JoinWithSeparatorTagRanges(TrackingContext tracking, string[] stringArray, int startIndex, int arrayCount, TagRanges separatorTagRanges, int separatorLength)
		{
			// For every string in value, use both current tag ranges from value, as well as ranges from the 
			// string into this resulting tag ranges object.
			var tagRanges = new TagRanges();
			var offSetFromStart = 0;
			var lastIndex = arrayCount - 1;

			// The outer loop iterates the array of strings
			for (var i = 0; i < arrayCount; i++)
			{
				var j = startIndex + i;

				// Append current string's tags into new array
				var value = stringArray[j];
				// Null or empty elements add no tags and no length, but the separator length is
				// still added below.
				if (!(string.IsNullOrEmpty(value)))
				{
					// If value is not null, use it's tag ranges and shift them right to account for the separator between
					// values
					var info = tracking.GetTraceForCollectionParameter(_collectionParameterIndex, j);
					if (info != null)
					{
						tagRanges.AddAndShiftTagRangeRight(info.TopEvent.TagRanges, offSetFromStart);
					}
					offSetFromStart += value.Length;
				}

				// If the next string is not the last in the array, add the separators
				// Outer loop index is not the last index in array
				if (separatorTagRanges != null && i < lastIndex)
				{
					// Copy from separator's tags ranges and shift them to account for position
					// of current string in value
					tagRanges.AddAndShiftTagRangeRight(separatorTagRanges, offSetFromStart);
				}

				// The separator length is added after every element, including the last; it only
				// affects positions of later elements.
				offSetFromStart += separatorLength;
			}

			return tagRanges;
		}
	}
}
