/*
 * Computes the tags for a result from the tags on the instance object's top event. Each tag found
 * there is re-applied over one fixed span built from the second and third parameters, so tag
 * identities carry over but their original positions do not.
 */
using System;
using DalteNo.Utilities;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using LanlaTra.Utilities.Reflection;
using DalteNo.Logs;

namespace LanlaTra.Product.Assess.DataFlow.TagCommands
{
    public class ExpandToSubsetTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            TagRanges tagRanges = null;
            TagRanges result = null;
            int stop = 0;
            int index = 0;
            AssessTrace traceForThis = tracking.GetTraceForThis();
            if (traceForThis == null)
            {
                return null;
            }
            // A zero length yields null rather than an empty set, so the result is treated as
            // untracked.
            var length = (int)context.ParamArray[2];
            if (length == 0)
            {
                return null;
            }
            var start = (int)context.ParamArray[1];
            tagRanges = traceForThis.TopEvent.TagRanges;
            result = new TagRanges();
            // Stop is inclusive; for example, start 3 and length 4 give the span 3..6.
            stop = start + length - 1;
            index = 0;
            while (index < tagRanges.TagRangeList.Count)
            {
                TagRange tr = tagRanges.TagRangeList[index];
                // A tag that appears in several ranges is added once per range, each time over the
                // same span.
                result.AddTagRange(start, stop, tr.Tag);
                index++;
            }
            return result;
        }

    }
}
