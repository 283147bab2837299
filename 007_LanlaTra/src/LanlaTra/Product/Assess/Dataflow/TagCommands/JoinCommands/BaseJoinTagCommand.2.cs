/*
 * Works out which characters of a joined string carry tags. Each non-empty item's tag ranges from
 * its trace are copied and shifted right to the offset where that item starts in the result.
 * Separator ranges are placed between items, never after the last one. Subclasses choose the
 * parameter that holds the array through the constructor index. From Execute they call the join
 * helper with their own slice bounds and separator.
 */
using LanlaTra.EndUser.Assess.IL;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.TagCommands.JoinCommands
{
	public abstract class BaseJoinTagCommand : ITagCommand
	{
		/// <summary>
		/// Position in the call's parameter array of the string array being joined; also used to
		/// look up each item's trace.
		/// </summary>
		private readonly int _collectionParameterIndex;

		protected BaseJoinTagCommand(int collectionParameterIndex)
		{
			_collectionParameterIndex = collectionParameterIndex;
		}

		/// <summary>
		/// Yields null when the parameter is not a string[], so subclasses must check before
		/// joining.
		/// </summary>
		protected string[] GetStringArrayParameter(ref DataFlowContext context) =>
			context.ParamArray[_collectionParameterIndex] as string[];

		/// <summary>
		/// startIndex and arrayCount select a slice of stringArray. separatorTagRanges may be null
		/// for an untagged separator, and separatorLength still advances offsets in that case.
		/// </summary>
		protected TagRanges JoinWithSeparatorTagRanges(TrackingContext tracking, string[] stringArray,
			int startIndex, int arrayCount, TagRanges separatorTagRanges, int separatorLength)
		{
			var newTagRanges = new TagRanges();
			// Running offset in the joined result where the next item or separator begins.
			var destShiftRight = 0;
			var lastIndex = arrayCount - 1;
			for (var i = 0; i < arrayCount; i++)
			{
				int itemIndex = startIndex + i;
				string s = stringArray[itemIndex];
				if (!string.IsNullOrEmpty(s))
				{
					var traceForParameter = tracking.GetTraceForCollectionParameter(_collectionParameterIndex, itemIndex);
					if (traceForParameter != null)
					{
						newTagRanges.AddAndShiftTagRangeRight(traceForParameter.TopEvent.TagRanges, destShiftRight);
					}

					// Null and empty items add no length and no ranges, but a separator still
					// follows them. With items "ab", "", "cd" and a separator length of 1, "cd"
					// lands at offset 2+1+0+1 = 4, matching "ab,,cd".
					destShiftRight += s.Length;
				}

				if (separatorTagRanges != null && i < lastIndex)
				{
					newTagRanges.AddAndShiftTagRangeRight(separatorTagRanges, destShiftRight);
				}

				// Also added after the last item, which has no effect because the offset is not
				// used after the loop.
				destShiftRight += separatorLength;
			}

			return newTagRanges;
		}

		public abstract TagRanges Execute(ref DataFlowContext context, TrackingContext tracking);
	}
}
