/*
 * Four tag commands for character and string replacement on strings and string builders, each
 * handing the range arithmetic to TagRanges.ReplaceChar or ReplaceString. The string-builder
 * variants read the text before the call from context.Metadata and return null if that value is
 * not a string. The string-replace variants also bring in the replacement argument's tags, using
 * an empty TagRanges for whichever side has no trace.
 */
using System;
using System.Web;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Tracking;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    /// <summary>
    /// Summary description for ReplaceCharTagCommand
    /// </summary>
    public class ReplaceCharTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            AssessTrace strBld = tracking.GetTraceForThis();
            if (strBld != null)
            {
                TagRanges returnRange = new TagRanges();
                // Passes the target string as the text before the replacement and the returned
                // string as the text after it.
                returnRange.ReplaceChar(strBld.TopEvent.TagRanges, context.ThisObject as String, context.ReturnObject as String);
                return returnRange;
            }
            return null;
        }
    }

	/// <summary>
	/// Summary description for ReplaceStringBuilderCharTagCommand
	/// </summary>
	public class ReplaceStringBuilderCharTagCommand : ITagCommand
	{
		public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
		{
			AssessTrace strBld = tracking.GetTraceForThis();
			if (strBld != null)
			{
                if (context.Metadata is string oldValueString)
                {
                    TagRanges returnRange = new TagRanges();
                    // Metadata supplies the text before the call and ThisObject the text after, in
                    // the same argument order as the string version.
                    returnRange.ReplaceChar(strBld.TopEvent.TagRanges, oldValueString, context.ThisObject.ToString());
                    return returnRange;
                }
            }
			return null;
        }
    }

    /// <summary>
    /// Summary description for ReplaceStringBuilderStringTagCommand
    /// </summary>
    public class ReplaceStringBuilderStringTagCommand : ITagCommand
    {
		public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
		{
			AssessTrace strBld = tracking.GetTraceForThis();
			AssessTrace returnTrace = tracking.GetTraceForParameter(1);
			// The command proceeds if either the builder or the replacement value in parameter 1
			// is tracked, so untagged text replaced by tagged text still yields tags.
			if (strBld is null && returnTrace is null)
			{
				return null;
			}

			if (!(context.Metadata is string oldValue))
			{
				return null;
			}

			Int32 startIndex = 0;
			Int32 length;
			// With four arguments, the replace is confined to a region. ParamArray[2] is the start
			// and ParamArray[3] the count, so length holds the region's end. For example, start 5
			// and count 10 give 15. Otherwise the old text's full length is used.
			if (context.ParamArray.Length == 4)
			{
				startIndex = (Int32)context.ParamArray[2];
				length = startIndex + (Int32)context.ParamArray[3];
			}
			else
			{
				length = oldValue.Length;
			}

			TagRanges workingTagRanges = new TagRanges();
			TagRanges stringBuilderTags = strBld is null ? new TagRanges() : strBld.TopEvent.TagRanges;
			TagRanges newValueTags = returnTrace is null ? new TagRanges() : returnTrace.TopEvent.TagRanges;

			workingTagRanges.ReplaceString(stringBuilderTags, oldValue, context.ParamArray[0] as String,
				context.ParamArray[1] as String, newValueTags, startIndex, length);

			return workingTagRanges;
		}
    }

    /// <summary>
    /// Summary description for ReplaceStringTagCommand
    /// </summary>
    public class ReplaceStringTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            AssessTrace thisTrace = tracking.GetTraceForThis();
            AssessTrace paramTrace = tracking.GetTraceForParameter(1);
            if (thisTrace != null || paramTrace != null)
            {
                TagRanges returnRange = new TagRanges();
                TagRanges tagRanges = (thisTrace == null) ? new TagRanges() : thisTrace.TopEvent.TagRanges;
                TagRanges paramTagRanges = (paramTrace == null) ? new TagRanges() : paramTrace.TopEvent.TagRanges; 
                // A start and length of 0 are passed for the whole-string replace.
                returnRange.ReplaceString(tagRanges, context.ThisObject as String, context.ParamArray[0] as String, context.ParamArray[1] as String, paramTagRanges, 0, 0);
                return returnRange;
            }
            return null;
        }
    }
}
