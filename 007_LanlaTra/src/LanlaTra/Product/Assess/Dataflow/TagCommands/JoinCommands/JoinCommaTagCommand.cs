/*
 * Tags a join of the whole string array in parameter 0 with a one-character untagged separator, so
 * each element's ranges shift past earlier elements and separators. A null array yields null.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands.JoinCommands
{
	public class JoinCommaTagCommand : BaseJoinTagCommand
	{
		public JoinCommaTagCommand() : base(0)
		{
		}

		public override TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
		{
		    var result = GetStringArrayParameter(ref context);
            if (result is null)
            {
                return null;
            }
            
            return JoinWithSeparatorTagRanges(tracking, result, 0, result.Length, null, 1);
		}
	}
}
