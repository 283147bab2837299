/*
 * Lets a validator control rule add its tags over the whole target value. It starts from the first
 * source that has a trace, picks the target with a delegate built from the target pointer, and
 * measures the target's length. It then returns the source ranges plus one range per configured
 * tag, covering positions 0 to length minus 1. The do/while(false) block acts as a breakable
 * scope: any missing source, target or length ends in a null result.
 */
using System;
using DalteNo;
using DalteNo.Policy.Dataflow;
using DalteNo.Policy.Service;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Propagation;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.TagCommands
{
	public class ValidatorTagCommand : ITagCommand
	{
		private readonly DataPointer[] _sources;
		private readonly EventTag[] _tags;
		/// <summary>
		/// Built once from the target pointer and called on every Execute to pull the target object
		/// out of the context.
		/// </summary>
		private readonly SelectTargetDelegate _selectTargetDelegate;

		public ValidatorTagCommand(DataPointer[] sources, DataPointer targetPointer , EventTag[] tags)
		{
			_sources = sources;
			_tags = tags;
			_selectTargetDelegate = RuleActionMapUtil.BuildSelectTargetFunction(targetPointer);
		}

		public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
		{
			TagRanges sourceTagRanges = TagCommandUtil.GetSourceTagRanges(_sources, tracking);
			do
			{
				if (sourceTagRanges == null)
				{
					break;
				}

				object target = _selectTargetDelegate.Invoke(ref context);
				if (target == null)
				{
					break;
				}

				int targetLength = GetTargetLength(target, sourceTagRanges);
				if (targetLength == 0)
				{
					break;
				}

				var lastIndex = targetLength - 1;
				TagRanges tagRanges = new TagRanges();
				// Source ranges go in first, so the validator's tags are added on top of the taint
				// already present.
				tagRanges.AddTagRanges(sourceTagRanges);
				int tagSelector = 0;
				while (tagSelector < this._tags.Length)
				{
					// For a target "abc", the length is 3 and each tag covers 0 to 2. The code
					// uses Stop + 1 as a length elsewhere, which points to an inclusive stop.
					tagRanges.AddTagRange(0, lastIndex, _tags[tagSelector]);
					tagSelector++;
				}

				return tagRanges;
			} while (false);
			
			return null;
		}
	
		private static int GetTargetLength(object target, TagRanges sourceTags)
		{
			string stringTarget = target as string;
			if (stringTarget != null)
			{
				return stringTarget.Length;
			}

			char[] charArrayTarget = target as char[];
			if (charArrayTarget != null)
			{
				return charArrayTarget.Length;
			}

			byte[] byteArrayTarget = target as byte[];
			if (byteArrayTarget != null)
			{
				return byteArrayTarget.Length;
			}

			if (target == null)
			{
				return 0;
			}

			// Objects of that exact type name, and longs, have no length of their own, so the
			// length is taken from the source ranges: ranges stopping at 2 and 6 give 7.
			if (target.GetType().FullName == "Telrario.TelrarioStructPin" || target is long)
			{
				int len = 0;
				foreach (var tagRange in sourceTags.TagRangeList)
				{
					if (tagRange.Stop + 1 > len)
					{
						len = tagRange.Stop + 1;
					}
				}
				return len;
			}

			// For this tuple shape the third item is used as the length.
			var t = target as Tuple<long, int, int>;
			if (t != null)
			{
				return t.Item3;
			}

			return 0;
		}
	}
}
