/*
 * Produces tag ranges for a join whose string array the base class reads from parameter index 1.
 * All elements, from 0 for the array's length, are passed to JoinTagRanges, and a missing array
 * yields null.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands.JoinCommands
{
    public class JoinTagCommand : BaseJoinTagCommand
    {
        public JoinTagCommand()
            : base(collectionParameterIndex: 1)
        { }

        public override TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            var values = this.GetStringArrayParameter(ref context);
            if (values is null)
            {
                return null;
            }

            return JoinTagRanges(ref context, tracking, 0, values, 0, values.Length);
        }
    }
}
