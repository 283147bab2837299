/*
 * Gives tags to a comma join of the whole string array in parameter 0, treating each separator as
 * one character that carries no tags.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.TagCommands.JoinCommands
{
	public class JoinCommaTagCommand : BaseJoinTagCommand
	{
		public JoinCommaTagCommand() : base(0)
		{
		}

		public override TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
		{
			var stringArray = GetStringArrayParameter(ref context);
			if (stringArray == null)
			{
				return null;
			}

			// A null separator range means commas add no tags, but the length of 1 still shifts
			// every later item by one.
			return JoinWithSeparatorTagRanges(tracking, stringArray, 0, stringArray.Length, null, 1);
		}
	}
}
