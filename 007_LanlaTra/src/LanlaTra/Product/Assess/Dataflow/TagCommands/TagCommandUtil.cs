using LanlaTra.EndUser.Assess.IL;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.TagCommands
{
	/// <summary>
	/// Shared helpers for commands that read tags from the rule's source pointers.
	/// </summary>
	public static class TagCommandUtil
	{
		/// <summary>
		/// Returns the tags of the first source in order that has a trace, or null when none does.
		/// Later sources are consulted only if earlier ones are untracked.
		/// </summary>
		public static TagRanges GetSourceTagRanges(DataPointer[] sources, TrackingContext tracking)
		{
			for (var sourceIndex = 0; sourceIndex < sources.Length; sourceIndex++)
			{
				var source = sources[sourceIndex];

				switch (source.Type)
				{
					case DataPointerType.Parameter:
					{
						var parameterTrace = tracking.GetTraceForParameter(source.ParameterIndex);
						if (parameterTrace != null)
						{
							return parameterTrace.TopEvent.TagRanges;
						}

						// Sometimes we may have no tag ranges in this parameter.
						// We don't return null in this case b/c it allows for
						// other params to propagate taint. Example: the charAt command:
						//     var r = str[index];
						// In this case the 'r' result will get no tags b/c no tags will
						// be associated with the 'index' parameter, but if there are tags
						// on the left side of the expression, r will gain those tags
						// when the charAt command executes.
						break;
					}
					case DataPointerType.This:
					{
						var trace = tracking.GetTraceForThis();
						if (trace != null)
						{
							return trace.TopEvent.TagRanges;
						}

						break;
					}
					default:
						continue;
				}
			}

			return null;
		}
	}
}
