using LanlaTra.Product.Assess.Dataflow.Tracking;
using System.IO;
using LanlaTra.Model.Trace;
using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands.JoinCommands
{
	public class PathCombineTagCommand : BaseJoinTagCommand
	{
        private static readonly string DirectorySeparatorString = Path.DirectorySeparatorChar.ToString();

		public PathCombineTagCommand() : base(0)
		{
		}

		public override TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
		{
			// When the paths come as individual string arguments rather than one array, each
			// tracked argument is shifted by the combined length before it.
			var stringArray = context.ParamArray[0] as string[];
			if (stringArray is null)
			{
				TagRanges result = new TagRanges();

				var currentLength = 0;
				for (int i = 0; i < context.ParamArray.Length; i++)
				{
					var str = context.ParamArray[i] as string;
					if (str is null)
					{
						continue;
					}

					// A separator is counted after a piece only when the piece lacks one; e.g.
					// "a\" then "b" puts "b" at 2, "a" then "b" also at 2.
					var isStrEndingWithCharacter = str.EndsWith(DirectorySeparatorString);
					if (tracking.IsParameterTracked(i))
					{
						var trace = tracking.GetTraceForParameter(i);
						if (trace != null)
						{
							var tags = trace.TopEvent.TagRanges;
							result.AddAndShiftTagRangeRight(tags, currentLength);
						}
					}

					if (isStrEndingWithCharacter)
					{
						currentLength += str.Length;
					}
					else
					{
						currentLength += str.Length + DirectorySeparatorString.Length;
					}
				}

				return result;
			}

			// Array form assumes one separator between every element regardless of trailing
			// separators.
			return JoinWithSeparatorTagRanges(tracking, stringArray, 0, stringArray.Length, null, DirectorySeparatorString.Length);
		}
	}
}
