/*
 * Builds one propagation trace per string in the array returned by a call on a tracked name-value
 * collection. The tags on the top event of the collection's trace are copied onto the whole length
 * of each returned string. Each new event and trace is stored in a TraceUpdatePlan, keyed by the
 * string value. The key name recorded as the input origin name comes from the call's first
 * argument: the argument itself when indexing by string, or the collection's key at that position
 * when indexing by integer. Xss tags are dropped for header sources other than Referer, and
 * all-digit values from server variables get no trace.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Creators
{
    /// <summary>
    /// Creates traces for NvcPropagation Source Rules where the return type of the 
    /// instrumented method is a string array
    /// </summary>
    public class StringArrayFromNvcTraceCreator : BaseTraceCreator
    {
        /// <summary>
        /// Matches only non-empty strings made entirely of ASCII digits: "8080" matches, while
        /// "-1", "4a" and "" do not.
        /// </summary>
        private static readonly Regex _isNumeric = new Regex("^[0-9]+$", RegexOptions.Compiled);

        /// <summary>
        /// Set from indexType in the constructor and read by GetKeyName. When neither flag is set,
        /// no key name is derived and the events carry a null source name.
        /// </summary>
        private readonly bool _byString;
        private readonly bool _byInt;
        private readonly IEventIdProvider _eventIdProvider;
        private readonly IStackTraceCache _stackTraceCache;

        public StringArrayFromNvcTraceCreator(
            DataflowRule rule,
            IThreadDataContainer threadDataContainer,
            IEventIdProvider eventIdProvider,
            IConfiguration config,
            ISnapshotCreator snapshotCreator,
            IStackTraceCache stackTraceCache,
            string indexType) : base(
                rule, threadDataContainer, config, snapshotCreator)
        {
            _byString = indexType == "System.String";
            _byInt = indexType == "System.Int32";
            _eventIdProvider = eventIdProvider;
            _stackTraceCache = stackTraceCache;
        }

        public override TraceUpdatePlan Create(
            ref DataflowContext context,
            TrackingContext tracking,
            object target)
        {
            // With no trace on the collection, or a trace with no tags, there is nothing to
            // propagate, so null means no update.
            var inputOriginTrace = tracking.GetTraceForThis()?.TopEvent;
            if (inputOriginTrace == null)
            {
                return null;
            }

            var tagRanges = inputOriginTrace.TagRanges;
            if (tagRanges == null || !tagRanges.HasTags())
            {
                return null;
            }

            // The pattern both checks the return value's type and binds it as returns for the loop
            // below.
            if (!(target is string[] returns))
            {
                return null;
            }

            if (context.ThisObject == null)
            {
                return null;
            }

            InputOriginSourceType sourceType = inputOriginTrace.InputOriginSourceType;
            // For server-variable sources, purely numeric values are excluded from tracking.
            bool excludeNumericValues = sourceType == InputOriginSourceType.SERVER_VARIABLE;
            // The snapshots of this object and of the arguments are taken once and shared by every
            // per-element event built in the loop.
            var thisObject = SnapshotCreator.CreateObject(context.ThisObject, Rule.SigInfo?.ClassType);
            thisObject.Tracked = true;
            var args = SnapshotCreator.CreateArgs(context.ParamArray, Rule.SigInfo?.ParameterTypes);

            var threadReturns = new TraceUpdatePlan();

            var keyName = GetKeyName(context);
            // The key name and source type are the same for every element, so the Xss decision is
            // made once before the loop.
            bool shouldIncludeXssTags = ShouldXssTagsBeIncluded(sourceType, keyName);
            var sourceTags = tagRanges.TagRangeList;
            for (int returnNameIndex = 0; returnNameIndex < returns.Length; returnNameIndex++)
            {
                var returnName = returns[returnNameIndex];
                // Null and empty values are skipped. For example, the value "443" from a server
                // variable gets no trace.
                if (string.IsNullOrEmpty(returnName) || (excludeNumericValues && _isNumeric.IsMatch(returnName)))
                {
                    continue;
                }

                TagRanges returnTagRanges = CreateTagRanges(returnName, sourceTags, shouldIncludeXssTags);
                // Only elements that keep at least one tag get a trace; a header value whose only
                // tag was Xss yields nothing here.
                if (returnTagRanges.HasTags())
                {
                    var method = CaptureMethodSnapshot(context, returnName, thisObject, args);
                    var newEvent = CreatePropagationEvent(tracking, method, returnTagRanges, sourceType, keyName);
                    var trace = new AssessTrace(tracking.PreviousTraces, newEvent);
                    threadReturns.AddTrace(returnName, trace);
                }
            }

            return threadReturns;
        }

        private AssessEvent CreatePropagationEvent(
            TrackingContext tracking,
            MethodSnapshot method,
            TagRanges tags,
            InputOriginSourceType sourceType,
            string keyName)
        {
            // The source type and key name are copied onto the event so the new trace still
            // records where the input came from.
            var newEvent = new AssessEvent(method, _eventIdProvider.GetNewEventId(), tracking.PreviousTraces, Rule)
            {
                TagRanges = tags,
                InputOriginSourceType = sourceType,
                InputOriginSourceName = keyName
            };

            newEvent.AddOperationProperty(Rule.Operation);
            return newEvent;
        }

        private MethodSnapshot CaptureMethodSnapshot(
            DataflowContext context,
            string s,
            SensorClrObject thisObject,
            SensorClrObject[] args)
        {
            // The returned element itself becomes the snapshot's return object, typed as
            // System.String.
            var target = SnapshotCreator.CreateObject(s, "System.String");
            return new MethodSnapshot(
                thisObject,
                args,
                target,
                context.TimeUtcTicks,
                ShouldCaptureStackTraces ? context.GetStackTrace(_stackTraceCache) : null);
        }

        private TagRanges CreateTagRanges(string s, List<TagRange> sourceTags, bool shouldIncludeXssTags)
        {
            var returnTagRanges = new TagRanges();

            // Each kept tag covers the whole string, from 0 to Length - 1. For "abc" that is 0..2,
            // regardless of where the tag sat in the source. Create only passes non-empty strings,
            // so endIndex is at least 0.
            int endIndex = s.Length - 1;
            for (int tagRangeIndex = 0; tagRangeIndex < sourceTags.Count; tagRangeIndex++)
            {
                var sourceTagRange = sourceTags[tagRangeIndex];
                var sourceTag = sourceTagRange.Tag;
                if (!ShouldIncludeTag(sourceTag, shouldIncludeXssTags))
                {
                    continue;
                }

                returnTagRanges.AddTagRange(0, endIndex, sourceTag);
            }

            return returnTagRanges;
        }

        private string GetKeyName(DataflowContext context)
        {
            if (_byString)
            {
                // When indexing by string, the first argument is the key itself; a non-string
                // argument gives null.
                return context.ParamArray[0] as string;
            }

            // Since the string case has already returned, only the integer index reaches here. The
            // first argument is converted to an int and used to look up the key at that position
            // in the collection.
            if (_byInt || _byString)
            {
                var entryIndex = Convert.ToInt32(context.ParamArray[0]);
                var nvc = (System.Collections.Specialized.NameValueCollection)context.ThisObject;
                return nvc?.Keys[entryIndex];
            }
            else
            {
                return null;
            }
        }

        private bool ShouldXssTagsBeIncluded(InputOriginSourceType sourceType, string keyName)
        {
            // Xss tags are kept for every non-header source. For headers, they are kept only when
            // the key is "Referer", compared case-insensitively, so "referer" keeps them and
            // "User-Agent" or a null key does not.
            return sourceType != InputOriginSourceType.HEADER ||
                string.Equals(keyName, "Referer", System.StringComparison.OrdinalIgnoreCase);
        }

        private bool ShouldIncludeTag(EventTag tag, bool shouldIncludeXssTags)
        {
            // Only Xss is filtered; every other tag always passes through.
            if (tag == EventTag.Xss)
            {
                return shouldIncludeXssTags;
            }
            return true;
        }
    }
}
