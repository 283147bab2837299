using System;
using System.Collections.Generic;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Propagation;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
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
            _selectTargetDelegate = RuleActionMapUtil.BuildSelectTargetFunction(targetPointer);
        }

        public ControlTagCommand(DataPointer[] sources, SelectTargetDelegate selectTargetDelegate, string[] tags)
        {
            _sources = sources;
            _tags = tags;
            _selectTargetDelegate = selectTargetDelegate;
        }

        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            var target = _selectTargetDelegate(ref context);
            return Execute(target, tracking, _sources, _tags);
        }

        [Obsolete("There must be a better way to share this functionality...")]
        public static TagRanges Execute(ref DataflowContext context, TrackingContext tracking, DataPointer[] sources, DataPointer targetPointer, string[] tags)
        {
            var target = context.GetSpecifiedObject(targetPointer);
            return Execute(target, tracking, sources, tags);
        }

        private static TagRanges Execute(object target, TrackingContext tracking, DataPointer[] sources, IReadOnlyList<string> tags)
        {
            var sourceTags = TagCommandUtil.GetSourceTagRanges(sources, tracking);
            if (sourceTags == null)
            {
                return null;
            }

            var tagSet = new HashSet<string>();
            foreach (var tag in sourceTags.TagRangeList)
            {
                tagSet.Add(tag.Tag);
            }

            // appends the control tags to the original sources
            for (var i = 0; i < tags.Count; i++)
            {
                tagSet.Add(tags[i]);
            }

            var targetLength = GetTargetLength(target, sourceTags);
            if (targetLength == 0)
            {
                return null;
            }
            var maxIndex = targetLength - 1;
            var taggedRanges = new TagRanges();
            foreach (var tag in tagSet)
            {
                taggedRanges.AddTagRange(0, maxIndex, tag);
            }

            return taggedRanges;
        }

        /// <summary>
        /// Determines the length of the specified target and accounts for the length of the source objects as well.
        /// </summary>
        private static int GetTargetLength(object target, TagRanges sourceTags)
        {
            switch (target)
            {
                case string str:
                    return str.Length;

                case char[] charArray:
                    return charArray.Length;

                case byte[] bytes:
                    return bytes.Length;

                case null:
                    return 0;
            }

            if (!(target is long) && target.GetType().FullName != "Telrario.TelrarioStructPin")
            {
                return 0;
            }

            int length = 0;
            foreach (TagRange x in sourceTags.TagRangeList)
            {
                if (x.Stop + 1 > length)
                {
                    length = x.Stop + 1;
                }
            }
            return length;
        }
    }
}
