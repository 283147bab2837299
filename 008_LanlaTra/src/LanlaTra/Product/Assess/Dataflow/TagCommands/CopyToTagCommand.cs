/*
 * Moves the this object's tags into a copy. It takes the subset of the trace's ranges that starts
 * at argument 0 and spans argument 3 as the count, then shifts that subset right by argument 2,
 * the target offset.
 */
using System;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    public class CopyToTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            AssessTrace sourceTrace = tracking.GetTraceForThis();
            if (sourceTrace == null)
                return null;
            int? sourceOffset = (int?)context.ParamArray[0];
            int? targetOffset = (int?)context.ParamArray[2];
            int? count = (int?)context.ParamArray[3];
            TagRanges outRanges = new TagRanges();
            outRanges.Subset(sourceTrace.TopEvent.TagRanges, (int)sourceOffset, (int)count);
            // Returns null rather than an empty result when the copied span carries no tags.
            if (!outRanges.HasTags())
                return null;
            TagRanges targetRanges = new TagRanges();
            targetRanges.AddAndShiftTagRangeRight(outRanges, (int)targetOffset);
            return targetRanges;
        }
    }
}
