using System;
using System.Linq;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using LanlaTra.Instrumentation;
using DataPointer = LanlaTra.Instrumentation.DataPointer;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Propagation;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// Validator - algorithmic command for tagging a range as tainted
    /// May tag a string or WebInjectionString
    /// </summary>
    public class ValidatorTagCommand : ITagCommand
    {
        // The source objects from policy
        private readonly DataPointer[] _sources;
        /// <summary>
        /// Each tag becomes its own range covering the whole target.
        /// </summary>
        private readonly EventTag[] _tags;
        private readonly SelectTargetDelegate _selectTargetDelegate;

        public ValidatorTagCommand(DataPointer[] sources, DataPointer targetPointer, EventTag[] tags)
        {
            _sources = sources;
            _tags = tags;
            // The target selector is built once per rule here so Execute does not rebuild it on
            // every call.
            _selectTargetDelegate = RuleActionMapUtil.BuildSelectTargetFunction(targetPointer);
        }

        /// <summary>
        /// Use for adding a tag range
        /// </summary>
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            // Without tracked source ranges there is nothing to validate, so the command yields no
            // ranges.
            var sourceTags = TagCommandUtil.GetSourceTagRanges(_sources, tracking);
            if (sourceTags is null)
            {
                return null;
            }

            var target = _selectTargetDelegate(ref context);
            if (target is null)
            {
                return null;
            }

            // A zero length means the target type is unknown or empty; no range is added because
            // stop would be -1.
            var targetLength = GetTargetLength(target, sourceTags);
            if (targetLength == 0)
            {
                return null;
            }
            var ranges = new TagRanges();
            // Ranges are inclusive, so a 5-character target gives the range 0..4.
            var stop = targetLength - 1;
            // Keep the existing source tags
            ranges.AddTagRanges(sourceTags);
            for (var i = 0; i < _tags.Length; i++)
            {
                // Create one range for each tag (which is really a set of sources)
                ranges.AddTagRange(0, stop, _tags[i]);
            }


            return ranges;
        }

        /// <summary>
        /// Known array and string types report their own length; a pin object or long falls through
        /// to an estimate from the source tags, and a tuple supplies its length in Item3.
        /// </summary>
        private static int GetTargetLength(object target, TagRanges sourceTags)
        {
            switch (target)
            {
                case string s:
                    return s.Length;
                case char[] c:
                    return c.Length;
                case byte[] b:
                    return b.Length;
                default:
                    if (target is null)
                    {
                        return 0;
                    }
                    // Catch WebInjectionString that we can't pass to assess (for some reason) but is actually a System.Object
                    if (target.GetType().FullName == "Telrario.TelrarioStructPin")
                    {
                        break;
                    }
                    if (target is long)
                    { 
                        break;
                    }
                    if (target is Tuple<long,int,int> matchPtrRange)
                    { 
                        // Item3 is used directly as the length; the other two items are not read.
                        return matchPtrRange.Item3;
                    }
                    return 0;
            }
            
            // Otherwise, derive the length of the target from the maximum source tag stop,
            // using the following function:
            // targetLength = max(source.tag.stops) + 1
            // i.e., the maximum offset of a source tag means that
            // the target length is at least that offset
            var maxTagStopValue = 0;
            // Example: source ranges 0..3 and 6..9 give a derived length of 10. With no source
            // ranges the result is 0 and Execute returns null.
            foreach (var tagRange in sourceTags.TagRangeList)
            {
                if (tagRange.Stop + 1 > maxTagStopValue)
                {
                    maxTagStopValue = tagRange.Stop + 1;
                }
            }

            return maxTagStopValue;
        }
    }
}
