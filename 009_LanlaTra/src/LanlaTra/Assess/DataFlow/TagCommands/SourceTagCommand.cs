using System;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Tracking;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    /// <summary>
    /// Marks the whole returned environment value with every tag carried by the tracked receiver.
    /// </summary>
    public class SourceTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            AssessTrace trace = tracking.GetTraceForThis();

            if (trace is null)
            {
                return null;
            }

            // https://go.microsoft.com/fwlink/?LinkID=252759#GetEnvironmentVariable_string
            // per MSDN: "This method returns a String containing the value of the environment variable or null if the variable is not found."
            string environmentValue = context.ReturnObject as string;

            // A missing variable returns null and an empty one has no positions, so neither gets
            // tags.
            if (string.IsNullOrEmpty(environmentValue))
            {
                return null;
            }

            var tagRanges = trace.TopEvent.TagRanges;
            var newTagRanges = new TagRanges();

            for (int i = 0; i < tagRanges.TagRangeList.Count; ++i)
            {
                // Each tag covers 0 to Length - 1 inclusive; for a value of length 4 that is 0 to
                // 3, once per existing range.
                newTagRanges.AddTagRange(0, environmentValue.Length - 1, tagRanges.TagRangeList[i].Tag);
            }

            return newTagRanges;
        }
    }
}
