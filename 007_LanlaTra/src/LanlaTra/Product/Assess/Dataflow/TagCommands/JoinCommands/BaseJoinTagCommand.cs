/*
 * Base for tag commands that rebuild the taint ranges of a joined string. The element array is
 * read from a fixed parameter index, and each element's tracked ranges are shifted to where the
 * element lands in the result. Separator ranges are inserted between elements, and subclasses
 * choose the separator and the slice.
 */
using System;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands.JoinCommands
{
	public abstract class BaseJoinTagCommand : ITagCommand
	{
		private readonly int _collectionParameterIndex;

		protected BaseJoinTagCommand(int collectionParameterIndex)
		{
			_collectionParameterIndex = collectionParameterIndex;
		}

		protected string[] GetStringArrayParameter(ref DataflowContext context)
		{
			return context.ParamArray[_collectionParameterIndex] as string[];
		}

		protected TagRanges JoinTagRanges(ref DataflowContext context, TrackingContext tracking, int separatorParameterIndex, string[] stringArray, int arrayIndex, int arrayCount)
		{
			var separatorLength = 0;
			TagRanges separatorTagRanges = null;
			object separatorObj = context.ParamArray[separatorParameterIndex];

			// A char separator counts one character and carries no tag ranges. A string separator
			// adds its length, zero for null or empty, and takes its ranges from the trace of
			// parameter 0.
			if (separatorObj is char)
			{
				separatorLength = 1;
			}
			else
			{
				var separator = context.ParamArray[separatorParameterIndex] as string;
				if (!string.IsNullOrEmpty(separator))
				{
					separatorLength = separator.Length;
				}

				var trace = tracking.GetTraceForParameter(0);
				if (trace != null)
				{
					separatorTagRanges = trace.TopEvent.TagRanges;
				}
			}

			return JoinWithSeparatorTagRanges(tracking, stringArray, arrayIndex, arrayCount, separatorTagRanges, separatorLength);
		}

		public abstract TagRanges Execute(ref DataflowContext context, TrackingContext tracking);

		protected TagRanges JoinWithSeparatorTagRanges(TrackingContext tracking, string[] stringArray, int startIndex, int arrayCount, TagRanges separatorTagRanges, int separatorLength)
		{
			var tagRanges = new TagRanges();
			var currentLength = 0;

			for (int i = 0; i < arrayCount; i++)
			{
				var str = stringArray[startIndex + i];
				if (!string.IsNullOrEmpty(str))
				{
					var trace = tracking.GetTraceForCollectionParameter(_collectionParameterIndex, startIndex + i);
					if (trace != null)
					{
						tagRanges.AddAndShiftTagRangeRight(trace.TopEvent.TagRanges, currentLength);
					}

					currentLength += str.Length;
				}

				// Separator ranges go only between elements, yet the separator length is added
				// after every element. For example, ["ab", null, "c"] joined with "," puts
				// separators at 2 and 3 and "c" at 4.
				if (separatorTagRanges != null && i < arrayCount - 1)
				{
					tagRanges.AddAndShiftTagRangeRight(separatorTagRanges, currentLength);
				}

				currentLength += separatorLength;
			}

			return tagRanges;
		}
	}
}
