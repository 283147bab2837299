using System;
using DalteNo.Configurations;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Creators
{
    /// <summary>
    /// Gives each non-empty piece returned by String.Split its own trace, carrying only the tag
    /// ranges that fall inside that piece of the original string.
    /// </summary>
    public class StringSplitTraceCreator : BaseTraceCreator
    {
        private readonly IEventIdProvider _eventIdProvider;
        private readonly IStackTraceCache _stackTraceCache;

        public StringSplitTraceCreator(DataFlowRule rule, IThreadDataContainer threadDataContainer, IEventIdProvider eventIdProvider,
            IConfiguration config, ISnapshotCreator snapshotCreator, IStackTraceCache stackTraceCache)
            : base(rule, threadDataContainer, config, snapshotCreator)
        {
            _eventIdProvider = eventIdProvider;
            _stackTraceCache = stackTraceCache;
        }

        /** String.Split works like this:
            [This method] returns a string array that contains the substrings in thisReference string 
            that are delimited by elements of parameterReference string. 
            
            Our descriptions use these names:
        
            parameterReference is the array of strings to delimit the substrings in thisReference 
            
            thisReference is the string to tokenize. 
            
            returnReference is an array whose elements contain the substrings from thisReference 
            that are delimited by one or more of the parameterReference 
            
            E.g. "This has spaces".Split(" ") ==> {"This", "has", "spaces"}
                 
        */
        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
        {
            // Nothing to propagate unless the receiver string is already traced and has an event
            // to take tags from.
            var thisTrace = tracking.GetTraceForThis();
            if (thisTrace == null)
            {
                return null;
            }
            var lastEvent = thisTrace.TopEvent;
            if (lastEvent == null)
            {
                return null;
            }

            var returnReference = target as string[];
            if (returnReference == null)
            {
                return null;
            }

            var thisString = context.ThisObject as string;
            if (thisString == null)
            {
                return null;
            }

            var traceUpdate = new TraceUpdatePlan();

            // Search start for the next piece. Pieces come back in source order, so each one is
            // searched for only after the end of the previous match.
            int posOfToken = 0;

            var thisReference = SnapshotCreator.CreateObject(context.ThisObject, Rule.SigInfo?.ClassType); // Create object preserves the actual type that was passed in, even if the classtype says 'string'
            thisReference.Tracked = true; // there must be edge to this event - it cannot be purged

            var parameterReferences =
                SnapshotCreator.CreateArgs(context.ParamArray, Rule.SigInfo?.ParameterTypes);

            var tags = lastEvent.TagRanges;

            foreach (var splitString in returnReference)
            {
                // Empty pieces cover no characters and cannot hold a tag range, and IndexOf would
                // match them at any position.
                if (string.IsNullOrEmpty(splitString))
                {
                    continue;
                }

                // Ordinal comparison is used because culture-aware matching could report a
                // position whose length differs from the piece's length. Example: "a,b,a" split on
                // "," gives "a" at 0, "b" at 2, then the second "a" at 4 rather than 0.
                int pos = thisString.IndexOf(splitString, posOfToken, StringComparison.Ordinal); // indexOf will return -1 if the substring is not found
                // This is updated before the -1 check, so a missed piece resets the search to just
                // past 0 minus 1 plus its length, that is, length minus 1.
                posOfToken = pos + splitString.Length;

                if (pos == -1)
                {
                    continue;
                }

                TagRanges newTags = CreateTagRanges(tags, pos, splitString);

                // Pieces with no tagged characters get no trace.
                if (!newTags.HasTags())
                {
                    continue;
                }

                MethodSnapshot methodSnapshot = CreateMethodSnapshot(context, splitString, thisReference, parameterReferences);

                var newEvent = CreatePropagationEvent(tracking, methodSnapshot, newTags);

                var newTrace = new AssessTrace(tracking.PreviousTraces, newEvent);

                // The plan is keyed by the piece's string instance, so each returned array element
                // is matched to its own trace.
                traceUpdate.AddTrace(splitString, newTrace);
            }

            return traceUpdate;
        }

        private AssessEvent CreatePropagationEvent(TrackingContext tracking, MethodSnapshot method, TagRanges newTags)
        {
            var newEvent = new AssessEvent(method, _eventIdProvider.GetNewEventId(), tracking.PreviousTraces, Rule)
            {
                TagRanges = newTags
            };

            newEvent.AddOperationProperty(Rule.Operation);
            return newEvent;
        }

        private MethodSnapshot CreateMethodSnapshot(DataFlowContext context, string splitString, SensorClrObject thisObject,
            SensorClrObject[] args)
        {
            var returnObject = SnapshotCreator.CreateObject(splitString, "System.String");
            return new MethodSnapshot(thisObject, args, returnObject, context.TimeUtcTicks,
                ShouldCaptureStackTraces ? context.GetStackTrace(_stackTraceCache) : null);
        }

        private static TagRanges CreateTagRanges(TagRanges sourceTagRanges, int pos, string splitString)
        {
            var tr = new TagRanges();
            // Takes the tags that overlap the range [pos, pos + length). Example: tags over 5..9
            // and piece "has" at 5 keep 5..7 only.
            tr.Subset(sourceTagRanges, pos, splitString.Length);
            return tr;
        }
    }
}
