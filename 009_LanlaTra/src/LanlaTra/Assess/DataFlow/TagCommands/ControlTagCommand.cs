/*
 * Gives a string, char array or byte array target whole-length tags: every distinct tag found on
 * the sources plus the command's own tag, each spanning index 0 to the target's last index. The
 * instance Execute only forwards the pointers and tag stored at construction to the static
 * Execute.
 */
using System;
using System.Collections.Generic;
using DalteNo.Policy.Dataflow;
using DalteNo.Utilities;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class ControlTagCommand : ITagCommand
    {
        private readonly DataPointer targetPointer;
        private readonly DataPointer[] sources;
        private readonly string tag;

        public ControlTagCommand(DataPointer[] sources, DataPointer targetPointer, string tag)
        {
            this.sources = sources;
            this.targetPointer = targetPointer;
            this.tag = tag;
        }

        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            return Execute(ref context, tracking, sources, targetPointer, tag);
        }

        public static TagRanges Execute(ref DataFlowContext context, TrackingContext tracking,
            DataPointer[] sources, DataPointer targetPointer, string tag)
        {
            var targetObject = context.GetSpecifiedObject(targetPointer);
            var len = GetLength(targetObject);
            // Targets of other types, or of zero length, get no ranges.
            if (len <= 0) return null;

            var sourceTagRanges = TagCommandUtil.GetSourceTagRanges(sources, tracking);
            if (sourceTagRanges == null) return null;

            // Only tag names are kept, each once and in the order first seen, so a tag carried by
            // several source ranges is not repeated.
            var tags = new List<string>();
            foreach (var tagRange in sourceTagRanges.TagRangeList)
            {
                var tagStr = tagRange.Tag;
                if (!tags.Contains(tagStr))
                {
                    tags.Add(tagStr);
                }
            }

            // For a four-character target, stop is 3 and every tag covers 0..3.
            var stop = len - 1;
            var tr = new TagRanges();
            for (var i = 0; i < tags.Count; i++)
            {
                tr.AddTagRange(0, stop, tags[i]);
            }
            // The command's own tag is added last without checking whether a source already
            // carried it.
            tr.AddTagRange(0, stop, tag);
            return tr;
        }

        /// <summary>
        /// Null or any type other than string, char[] or byte[] gives 0, which the caller treats as
        /// nothing to tag.
        /// </summary>
        private static int GetLength(object controlObject)
        {
            var stringObj = controlObject as string;
            if (stringObj != null) return stringObj.Length;

            var charArray = controlObject as char[];
            if (charArray != null) return charArray.Length;

            var byteArray = controlObject as byte[];
            if (byteArray != null) return byteArray.Length;

            return 0;
        }
    }
}
