/*
 * Computes tags for inserting a text, repeated several times, at a position. The current object's
 * tags are copied and passed through Insert with the total inserted length. The text parameter's
 * tags are then laid down once per repetition. Either part may be missing, and the result is null
 * when neither has a trace.
 */
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class InsertRepeatTagCommand : ITagCommand
    {
        /// <summary>
        /// TagCommand to handle str.insert(0, "abc", 2)
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tracking"></param>
        /// <returns></returns>
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            int repeat = (int)context.ParamArray[2];
            if (repeat <= 0)
            {
                return null;
            }

            // ToString lets any non-null object serve as the text; null or empty text ends with
            // null.
            string text = context.ParamArray[1]?.ToString();

            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            int start = (int)context.ParamArray[0];

            TagRanges tags = null;

            AssessTrace trace = tracking.GetTraceForThis();

            if (trace != null)
            {
                tags = new TagRanges();
                tags.AddTagRanges(trace.TopEvent.TagRanges);
                tags.Insert(start, text.Length * repeat);
            }

            if (tracking.IsParameterTracked(1))
            {
                int targetStart;

                AssessTrace paramTrace = tracking.GetTraceForParameter(1);
                // A tracked parameter without a trace leaves only the object's own tags, which may
                // be null.
                if (paramTrace == null)
                {
                    return tags;
                }

                if (tags == null)
                {
                    tags = new TagRanges();
                }

                // This inserts a copy of the tags for each repetition

                for (int i = 0; i < repeat; i++)
                {
                    // Each copy starts one text length further on: start 0, text "abc" and repeat
                    // 2 give offsets 0 and 3.
                    targetStart = start + text.Length * i;

                    tags.AddAndShiftTagRangeRight(paramTrace.TopEvent.TagRanges, targetStart);
                }
            }

            return tags;
        }
    }
}
