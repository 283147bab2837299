using LanlaTra.Product.Assess.Dataflow.Tracking;
using System;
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
					// "a\" then "b" puts "b" at 2, "a" then "b" also at 2. An empty piece gets none.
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

					if (str.Length == 0 || isStrEndingWithCharacter)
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

			// Array form: as in Path.Combine, no separator follows an empty element or one that
			// already ends with a separator, so each element is measured with its own.
			var parts = Array.ConvertAll(stringArray, s => string.IsNullOrEmpty(s) || s.EndsWith(DirectorySeparatorString) ? s : s + DirectorySeparatorString);
			return JoinWithSeparatorTagRanges(tracking, parts, 0, parts.Length, null, 0);
		}
	}
}
