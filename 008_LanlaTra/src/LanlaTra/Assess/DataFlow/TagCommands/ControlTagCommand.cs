/*
 * Spreads taint tags over a whole target for a control-style operation: every tag found on the
 * source pointers, plus the fixed tags given at construction, covers the target from its first
 * position to its last. Both constructors end with a target selector, either built from a pointer
 * or passed in. The instance Execute runs that selector on the context and hands the target to the
 * shared private Execute. The public static overload reaches the same logic by resolving a target
 * pointer through the context instead. The result is null when the sources carry no tag ranges or
 * the target length comes out as zero.
 */
using LanlaTra.Actions;
using LanlaTra.Assess.DataFlow.Propagation;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;
using System.Collections.Generic;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class ControlTagCommand : ITagCommand
    {
        private readonly DataPointer[] _sources;
        private readonly string[] _tags;
        private readonly SelectTargetDelegate _selectTargetDelegate;

        public ControlTagCommand(DataPointer[] sources, DataPointer targetPointer, string[] tags)
        {
            _sources = sources;
            _tags = tags;

            // The pointer is turned into a selector once here, so each Execute only has to invoke
            // the delegate.
            _selectTargetDelegate = RuleActionMapUtil.BuildSelectTargetFunction(targetPointer);
        }

        public ControlTagCommand(DataPointer[] sources, SelectTargetDelegate selectTargetDelegate, string[] tags)
        {
            _sources = sources;
            _tags = tags;

            _selectTargetDelegate = selectTargetDelegate;
        }

        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            return Execute(_selectTargetDelegate(ref context), tracking, _sources, _tags);
        }

        [System.Obsolete("There must be a better way to share this functionality...")]
        public static TagRanges Execute(ref DataFlowContext context, TrackingContext tracking, DataPointer[] sources, DataPointer targetPointer, string[] tags)
        {
            return Execute(
                context.GetSpecifiedObject(targetPointer),
                tracking,
                sources,
                tags);
        }

        private static TagRanges Execute(
            object target,
            TrackingContext tracking, 
            DataPointer[] sources, 
            IReadOnlyList<string> tags)
        {
            var sourceTags = TagCommandUtil.GetSourceTagRanges(sources, tracking);
            // With no source tag ranges there is nothing to propagate, so the explicit tags alone
            // never reach the target.
            if (sourceTags == null)
            {
                return null;
            }

            // create a hashset to union all applicable tags
            var tagSet = new HashSet<string>();
            // The HashSet drops a tag that appears on several source ranges or also among the
            // explicit tags, so each tag gets exactly one range.
            foreach (var sourceRange in sourceTags.TagRangeList)
            {
                tagSet.Add(sourceRange.Tag);
            }
            
            // Add explicit tags for control fusion
            for (var i = 0; i < tags.Count; i++)
            {
                tagSet.Add(tags[i]);
            }

            var length = GetTargetLength(target, sourceTags);
            if (length == 0)
            {
                return null;
            }
            var stop = length - 1;

            var targetTags = new TagRanges();

            // Every tag covers 0 to stop; for example, sources tagged on 2-4 with a six-character
            // string target give each tag the range 0-5.
            foreach (var tag in tagSet)
            {
                targetTags.AddTagRange(0, stop, tag);
            }

            return targetTags;
        }

        private static int GetTargetLength(object target, TagRanges sourceTags)
        {
            switch (target)
            {
                case string s: return s.Length;
                case char[] charArray: return charArray.Length;
                case byte[] byteArray: return byteArray.Length;
                // A long, or a value whose runtime type full name matches this string, has no
                // length of its own, so the length is taken from the sources as the highest Stop
                // plus one; ranges ending at 4 and 9 give 10.
                case object _ when target.GetType().FullName == "Telrario.TelrarioStructPin":
                case long _:
                    {
                        var length = 0;
                        foreach(var tagRange in sourceTags.TagRangeList)
                        {
                            if (tagRange.Stop >= length)
                            {
                                length = tagRange.Stop + 1;
                            }
                        }
                        return length;
                    }
                // Any other target type yields 0, which makes Execute return null.
                default:
                    break;
            }

            return 0;
        }
    }
}
