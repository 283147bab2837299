/*
 * Spreads taint from a tracked name-value collection to each string in the string array that the
 * hooked call returned. Create only proceeds when the collection has a trace whose top event
 * carries tags, the target is a string[], and the receiver is non-null. It captures the receiver
 * and the arguments once. It then builds a separate trace for each non-empty element, keyed by
 * that string, and collects them in one plan. The key name is read from the first argument, either
 * directly or through the collection's Keys. It is stored on every event and also decides whether
 * XSS tags survive for header sources.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using DalteNo.Configurations;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Creators
{
    public class StringArrayFromNvcTraceCreator : BaseTraceCreator
    {
        /// <summary>
        /// Anchored at both ends, so only strings made entirely of ASCII digits match; "8080"
        /// matches and "80a" does not.
        /// </summary>
        private static readonly Regex _isNumeric = new Regex("^[0-9]+$", RegexOptions.Compiled);
        private readonly bool _byString;
        private readonly bool _byInt;
        private readonly IEventIdProvider _eventIdProvider;
        private readonly IStackTraceCache _stackTraceCache;

        public StringArrayFromNvcTraceCreator(DataFlowRule rule, IThreadDataContainer threadDataContainer, IEventIdProvider eventIdProvider,
            IConfiguration config, ISnapshotCreator snapshotCreator, IStackTraceCache stackTraceCache, string indexType)
            : base(rule, threadDataContainer, config, snapshotCreator)
        {
            // The index type decides how GetKeyName reads the key; any type other than these two
            // leaves both flags false and the key name null.
            _byString = indexType == "System.String";
            _byInt = indexType == "System.Int32";

            _eventIdProvider = eventIdProvider;
            _stackTraceCache = stackTraceCache;
        }

        /// <summary>
        /// Returns null if any precondition fails; otherwise returns a plan, which is empty when
        /// every element is null, empty or skipped.
        /// </summary>
        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
        {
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
            
            var tags = lastEvent.TagRanges;
            if (tags == null || !tags.HasTags())
            {
                return null;
            }

            string[] returnReference = target as string[];
            if (returnReference == null)
            {
                return null;
            }

            if (context.ThisObject == null)
            {
                return null;
            }

            var inputOriginSourceType = lastEvent.InputOriginSourceType;
            var isServerVariable = inputOriginSourceType == InputOriginSourceType.SERVER_VARIABLE;

            // Create objects preserves the actual type that was passed in, even if the classtype says 'string'
            var thisReference = SnapshotCreator.CreateObject(context.ThisObject, Rule.SigInfo?.ClassType);
            thisReference.Tracked = true; // there must be edge to this event - it cannot be purged

            var parameterReferences = SnapshotCreator.CreateArgs(context.ParamArray, Rule.SigInfo?.ParameterTypes);

            // Computed once and shared by every element's event, since all elements come from the
            // same key.
            var keyName = GetKeyName(context);
            var includeXssTags = ShouldXssTagsBeIncluded(inputOriginSourceType, keyName);
            var sourceTags = tags.TagRangeList;

            var plan = new TraceUpdatePlan();

            int i = 0;
            // set target[i] = returnReference[i]
            while (i < returnReference.Length)
            {
                // Add Trace for each retVal
                string retSTring = returnReference[i];
                // Null or empty elements get no trace; this also keeps CreateTagRanges from
                // receiving a zero-length string.
                if (string.IsNullOrEmpty(retSTring))
                {
                    i++;
                    continue;
                }

                // purely numeric server variables are not tainted
                if (!isServerVariable || !_isNumeric.IsMatch(retSTring))
                {
                    // A numeric value is skipped only for server variables: for a server variable,
                    // "8080" gets no trace while "abc" does, and for any other source "123" is
                    // still tainted.
                    var newTags = CreateTagRanges(retSTring, sourceTags, includeXssTags);

                    var methodSnapshot = CaptureMethodSnapshot(context, retSTring, thisReference, parameterReferences);

                    var newEvent = CreatePropagationEvent(tracking, methodSnapshot, newTags, inputOriginSourceType, keyName);
                    // Each element's trace chains onto the same previous traces, so every element
                    // links back to the collection's history.
                    var newTrace = new AssessTrace(tracking.PreviousTraces, newEvent);
                    // The plan is keyed by the element string itself, so each returned string is
                    // tracked on its own.
                    plan.AddTrace(retSTring, newTrace);
                }
                
                i++;
            }

            return plan;
        }

        /// <summary>
        /// Records the origin type and key name on the event, so each element keeps the source it
        /// came from in the collection.
        /// </summary>
        private AssessEvent CreatePropagationEvent(TrackingContext tracking, MethodSnapshot method, TagRanges tags, 
                                                   InputOriginSourceType sourceType, string keyName)
        {
            var newEvent = new AssessEvent(method, _eventIdProvider.GetNewEventId(), tracking.PreviousTraces, Rule)
            {
                TagRanges = tags,
                InputOriginSourceType = sourceType,
                InputOriginSourceName = keyName
            };

            newEvent.AddOperationProperty(Rule.Operation);
            return newEvent;
        }

        private MethodSnapshot CaptureMethodSnapshot(DataFlowContext context, string s,
            SensorClrObject thisObject, SensorClrObject[] args)
        {
            // A null class type is passed here, unlike the receiver snapshot, which uses the
            // rule's class type.
            var returnObject = SnapshotCreator.CreateObject(s, null);
            return new MethodSnapshot(thisObject, args, returnObject, context.TimeUtcTicks,
                ShouldCaptureStackTraces ? context.GetStackTrace(_stackTraceCache) : null);
        }

        /// <summary>
        /// Every kept tag covers the whole string, from 0 to Length-1, no matter where it sat in
        /// the source; "abc" gets ranges 0..2.
        /// </summary>
        private TagRanges CreateTagRanges(string s, List<TagRange> sourceTags, bool shouldIncludeXssTags)
        {
            var result = new TagRanges();
            var pos = s.Length - 1;
            // Values of parameters are passed through without the xss tag.
            for (var i = 0; i < sourceTags.Count; i++)
            {
                TagRange sourceTagRange = sourceTags[i];
                var tag = sourceTagRange.Tag;
                if (!ShouldIncludeTag(tag, shouldIncludeXssTags))
                {
                    continue;
                }

                result.AddTagRange(0, pos, tag);
            }

            return result;
        }

        private string GetKeyName(DataFlowContext context)
        {
            string keyName;
            if (_byString)
            {
                keyName = context.ParamArray[0] as string;
            }
            else if (_byInt)
            {
                // Under the Int32 overload, the first argument is a position in the collection, so
                // the key is looked up by that index rather than read directly.
                int index = Convert.ToInt32(context.ParamArray[0]);

                // Create has already rejected a null receiver before this call.
                var nameValueCollection = (NameValueCollection)context.ThisObject;
                keyName = nameValueCollection?.Keys[index];
            }
            else
            {
                return null;
            }
            return keyName;
        }

        private bool ShouldXssTagsBeIncluded(InputOriginSourceType sourceType, string keyName)
        {
            // XSS tags are kept for every source type except HEADER; for headers, only the Referer
            // key keeps them, compared case-insensitively, so "referer" keeps them and
            // "User-Agent" drops them.
            return sourceType != InputOriginSourceType.HEADER ||
                   string.Equals(keyName, "Referer", System.StringComparison.OrdinalIgnoreCase);
        }

        private bool ShouldIncludeTag(EventTag tag, bool shouldIncludeXssTags)
        {
            // Only the Xss tag is filtered; every other tag is always kept.
            return tag != EventTag.Xss || shouldIncludeXssTags;
        }
    }
}
