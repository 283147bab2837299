using System;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Tracking;
using System.Text;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    /// <summary>
    /// Maps tag ranges through StringBuilder.Replace(string, string), merging the builder's tags
    /// with those of the replacement string at parameter 1.
    /// </summary>
    public class ReplaceStringBuilderStringTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            AssessTrace trace = tracking.GetTraceForThis();
            AssessTrace newStringTrace = tracking.GetTraceForParameter(1);

            // Either the builder or the replacement alone can carry tags into the result, so this
            // returns only when neither is tracked.
            if (trace is null && newStringTrace is null)
            {
                return null;
            }

            // unlike String.Replace(), StringBuilder.Replace() can be tricky in that string length can change as part of overloads,
            //  e.g. StringBuilder.Replace("ABC", "ABC", indexReplaceBegin, replacementLength)
            // to get around this, we can just use context.Original, which preserves the original StringBuilder value pre-Replace, as far as this invocation
            
            var stringBuilderOld = context.Original as string;

            // Without the pre-call text the positions of the matches cannot be found.
            if (stringBuilderOld == null)
            {
                return null;
            }

            var substringBuilderOld = 0;
            int substringBuilderNew;

            // The four-argument overload limits the replacement to a window; parameters 2 and 3
            // are its start and count, so start 5 and count 10 gives the window 5 to 15.
            if (context.ParamArray.Length == 4)
            {
                substringBuilderOld = (int)context.ParamArray[2];
                var substringBuilderNewLength = (int)context.ParamArray[3];
                substringBuilderNew = substringBuilderOld + substringBuilderNewLength;
            }
            else
            {
                // Otherwise the window spans the whole pre-call text, starting at 0.
                substringBuilderNew = stringBuilderOld.Length;
            }

            TagRanges newTagRanges = new TagRanges();

            // An untracked side takes part as empty ranges so that ReplaceString always receives
            // two non-null collections.
            var stringBuilderTags = (trace is null) ? new TagRanges() : trace.TopEvent.TagRanges;
            var newStringTags = (newStringTrace is null) ? new TagRanges() : newStringTrace.TopEvent.TagRanges;

            newTagRanges.ReplaceString(stringBuilderTags, stringBuilderOld, context.ParamArray[0] as string, context.ParamArray[1] as string, newStringTags, substringBuilderOld, substringBuilderNew);

            return newTagRanges;
        }
    }
}
