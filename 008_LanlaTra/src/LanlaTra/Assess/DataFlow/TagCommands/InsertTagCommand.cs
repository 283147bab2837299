/*
 * Computes the tag ranges for the result of an insert call. It copies the target's ranges and
 * makes room for the inserted text at the insert index, then adds the inserted argument's own
 * ranges shifted right by that index. It returns null when the inserted text is null or empty, or
 * when neither the target nor the argument has a trace.
 */
using System;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Tracking;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    /// <summary>
    /// Summary description for InsertTagCommand
    /// </summary>
    public class InsertTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            TagRanges returnRange = null;
            // ParamArray[1] is the inserted value and ParamArray[0] is the int index. A null value
            // becomes a null string here, so nothing is computed.
            String stringToAdd = context.ParamArray[1]?.ToString();
            if (!String.IsNullOrEmpty(stringToAdd))
            {
                int Idx = (int)context.ParamArray[0];
                AssessTrace strBld = tracking.GetTraceForThis();
                if (strBld != null)
                {
                    returnRange = new TagRanges();
                    returnRange.AddTagRanges(strBld.TopEvent.TagRanges);
                    returnRange.Insert(Idx, stringToAdd.Length);
                }

                if (tracking.IsParameterTracked(1))
                {
                    AssessTrace returnTrace = tracking.GetTraceForParameter(1);
                    if (returnTrace != null)
                    {
                        if (returnRange == null)
                        {
                            // The result is created here when the target had no trace, so an
                            // untracked target still yields the argument's tags on their own.
                            returnRange = new TagRanges();
                        }
                        returnRange.AddAndShiftTagRangeRight(returnTrace.TopEvent.TagRanges, Idx);
                    }
                }
            }
            return returnRange;
        }
    }
}
