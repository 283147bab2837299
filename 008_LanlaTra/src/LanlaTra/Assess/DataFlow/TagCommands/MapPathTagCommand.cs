/*
 * Maps tags from the string in parameter 0 onto the string the call returned. The source ranges
 * are copied unchanged when the two strings are ordinally equal, or when a reverse comparison
 * finds no differing positions. Otherwise MigrateTagsForMapPath shifts, splits and trims them. The
 * method returns null unless parameter 0 is tracked and tagged and both strings are non-empty.
 */
using DalteNo.Utilities;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Tracking;
using System;
using System.Collections.Generic;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
	/// <summary>
	/// Summary description for MapPathTagCommand
	/// </summary>
	public class MapPathTagCommand : ITagCommand
	{
		#region ITagCommand Members

		public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
		{
            if (tracking.IsParameterTracked(0))
            {
                AssessTrace previousTrace = tracking.GetTraceForParameter(0);
                if (previousTrace != null)
                {
                    TagRanges sourceTagRanges = previousTrace.TopEvent.TagRanges;
                    if (sourceTagRanges.HasTags())
                    {
                        String returnString = context.ReturnObject as string;
                        if (!String.IsNullOrEmpty(returnString))
                        {
                            String sourceString = context.ParamArray[0] as string;
                            if (!String.IsNullOrEmpty(sourceString))
                            {
                                TagRanges returnRanges = new TagRanges();

                                if (String.Equals(returnString, sourceString, StringComparison.Ordinal))
                                {
                                    returnRanges.AddTagRanges(sourceTagRanges);
                                }
                                else
                                {
                                    Int32 indexOfLastMatch;
                                    // This call fills indexOfLastMatch, which the migration uses
                                    // as a boundary: differences at or below it are ignored.
                                    List<Int32> differences = StringUtility.FindDifferencesInReverse(returnString, sourceString, out indexOfLastMatch);

                                    if (differences.Count == 0)
                                    {
                                        returnRanges.AddTagRanges(sourceTagRanges);
                                    }
                                    else
                                    {
                                        // Both lengths are passed as last indexes (Length - 1),
                                        // which matches the inclusive Stop values that tag ranges
                                        // use.
                                        returnRanges = MigrateTagsForMapPath(differences, sourceTagRanges, indexOfLastMatch, returnString.Length - 1, sourceString.Length - 1);
                                    }
                                }

                                return returnRanges;
                            }
                        }
                    }
                }
            }
			return null;
		}

		#endregion

		#region Private Members

		/// <summary>
		/// Adjusts the tags for MapPath functionality
		/// </summary>
		/// <param name="differences">The indexes where strings are different</param>
		/// <param name="sourceTagRanges">The original tag ranges</param>
		/// <param name="indexOfLastMatch">The index of the last difference</param>
		/// <param name="stringLength">The last index of the string resulting from the MapPath command</param>
		/// <param name="sourceStringLength">The last index of the string to which MapPath was run on</param>
		/// <returns>The modified TagRanges</returns>
		private static TagRanges MigrateTagsForMapPath(List<Int32> differences, TagRanges sourceTagRanges, Int32 indexOfLastMatch, Int32 stringLength, Int32 sourceStringLength)
		{
			TagRanges returnRanges = new TagRanges();
			// The loop sets this to the smallest Start across all ranges and sets badEndIndex to
			// the smallest Stop. A value of -1 means not yet set.
			Int32 roughAvgFirstBadStartIndex = -1;
			Int32 badEndIndex = -1;

			for (Int32 tagIndex = 0; tagIndex < sourceTagRanges.TagRangeList.Count; tagIndex++)
			{
				TagRange currentRange = sourceTagRanges.TagRangeList[tagIndex];

				if (roughAvgFirstBadStartIndex == -1)
				{
					roughAvgFirstBadStartIndex = currentRange.Start;
				}
				if (currentRange.Start < roughAvgFirstBadStartIndex)
				{
					roughAvgFirstBadStartIndex = currentRange.Start;
				}

				if (badEndIndex == -1)
				{
					badEndIndex = currentRange.Stop;
				}
				if (currentRange.Stop < badEndIndex)
				{
					badEndIndex = currentRange.Stop;
				}
			}

			// If the earliest-ending range ends inside the source, every range is shifted by the
			// difference in length. For example, a source last index of 9 and a result last index
			// of 14 give a shift of 5. Otherwise the shift is indexOfLastMatch minus the smallest
			// Start.
			if (badEndIndex <= sourceStringLength)
			{
				roughAvgFirstBadStartIndex = stringLength - sourceStringLength;
			}
			else
			{
				roughAvgFirstBadStartIndex = indexOfLastMatch - roughAvgFirstBadStartIndex;
			}

			TagRanges workingTagRanges = new TagRanges();
			workingTagRanges.AddAndShiftTagRangeRight(sourceTagRanges, roughAvgFirstBadStartIndex);
			foreach (TagRange range in workingTagRanges.TagRangeList)
			{
				Int32 currentStart = range.Start;
				Int32 currentStop = range.Stop;
				Boolean shouldAdd = true;

				// A range that straddles indexOfLastMatch is trimmed to start at that index.
				if (currentStart < indexOfLastMatch && currentStop > indexOfLastMatch)
				{
					currentStart = indexOfLastMatch;
				}

				foreach (Int32 difference in differences)
				{
					if (difference <= indexOfLastMatch)
					{
						continue;
					}

					// A single-character range that sits on a differing position is dropped
					// entirely.
					if (currentStart == difference && range.Stop == difference)
					{
						shouldAdd = false;
						break;
					}

					// A range that starts on a difference moves its start one past it. For
					// example, start 7 with a difference at 7 becomes 8.
					if (currentStart == difference)
					{
						currentStart++;
						continue;
					}

					// A difference inside the range splits it. The part before the difference is
					// emitted now, and scanning resumes just after it. For example, range 5–12
					// with a difference at 8 emits 5–7 and continues from 9.
					if (currentStart < difference && range.Stop > difference)
					{
						returnRanges.AddTagRange(currentStart, difference - 1, range.Tag);
						currentStart = difference + 1;
					}
				}

				if (shouldAdd)
				{
					// The final piece is clamped to the result's last index so that no tag extends
					// past the returned string.
					if (currentStop > stringLength)
					{
						currentStop = stringLength;
					}

					returnRanges.AddTagRange(currentStart, currentStop, range.Tag);
				}
			}

			return returnRanges;
		}

		#endregion
	}
}
