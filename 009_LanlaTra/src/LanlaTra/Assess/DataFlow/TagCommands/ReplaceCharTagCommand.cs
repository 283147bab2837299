using System;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Tracking;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    /// <summary>
    /// Maps the tag ranges of a string through Replace(char, char), comparing the receiver with the
    /// returned string.
    /// </summary>
    public class ReplaceCharTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var trace = tracking.GetTraceForThis();

            if (trace is null)
            {
                return null;
            }

            // per MSDN, the "this" parameter for "string.Replace(char, char)" is a System.String
            var stringObject = context.ThisObject as string;
            // per MSDN, the return type for both "string.Replace(char, char)" and "StringBuilder.Replace(char, char)" is a System.String
            var returnObject = context.ReturnObject as string;

            var returnValueRangesToMoveRight = new TagRanges();

            // Both strings are passed as cast with "as", so either can be null here if the context
            // holds another type.
            returnValueRangesToMoveRight.ReplaceChar(trace.TopEvent.TagRanges, stringObject, returnObject);

            return returnValueRangesToMoveRight;
        }
    }
}
