/*
 * Builds propagation traces for the string array returned from a name-value collection lookup,
 * when the collection itself carries a tagged trace. Create reads the collection's top event and
 * snapshots the call's receiver and arguments once. It then resolves the lookup key and gives each
 * non-empty element its own event and trace in one update plan. Each element inherits the source
 * tags over its full length, with XSS tags dropped for header sources other than Referer. Numeric
 * server-variable values are skipped, and the key name is recorded as the event's input origin
 * name.
 */
namespace LanlaTra.Product.Assess.Dataflow.Propagation.Creators
{
    using System;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;
    using DalteNo.Policy.Dataflow;
    using DalteNo.TeamServerMessages.Finding.Event;
    using LanlaTra.Instrumentation;
    using LanlaTra.Instrumentation.Policy;
    using LanlaTra.Model.EventCapture;
    using LanlaTra.Model.Trace;
    using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;
    using LanlaTra.Product.Assess.Dataflow.Tracking;
    using NLog;

    /// <summary>
    /// Creates traces for <see cref="object"/>arrays. This is currently NvcToStringArray
    /// </summary>
    public class StringArrayFromNvcTraceCreator : BaseTraceCreator
    {
        /// <summary>
        /// Matches strings made only of ASCII digits, e.g. "8080" matches while "80a" and "" do
        /// not.
        /// </summary>
        private static readonly Regex _isNumeric = new System.Text.RegularExpressions.Regex("^[0-9]+$", System.Text.RegularExpressions.RegexOptions.Compiled);
        private readonly bool _byString;
        private readonly bool _byInt;
        private readonly IEventIdProvider _eventIdProvider;
        private readonly IStackTraceCache _stackTraceCache;

        public StringArrayFromNvcTraceCreator(DataflowRule rule, IThreadDataContainer threadDataContainer, IEventIdProvider eventIdProvider, DalteNo.Configurations.IConfiguration config, ISnapshotCreator snapshotCreator, IStackTraceCache stackTraceCache, string indexType) : base(rule, threadDataContainer, config, snapshotCreator) {
          // indexType names the lookup argument's type and decides how GetKeyName reads the key:
          // "System.String" uses the argument itself, "System.Int32" reads the key at that
          // position, and anything else yields no key.
          this._byString = indexType == "System.String";
          this._byInt = indexType == "System.Int32";
          this._eventIdProvider = eventIdProvider;
          this._stackTraceCache = stackTraceCache;
        }

        public override TraceUpdatePlan Create(ref DataflowContext context, TrackingContext tracking, object target)
        {
            // The collection's top event supplies both the tags and the source type, so without a
            // tagged event there is nothing to propagate and null means no update.
            var currentEvent = tracking.GetTraceForThis()?.TopEvent;
            if (currentEvent is null)
            {
                return null;
            }

            var sourceTagRanges = currentEvent.TagRanges;
            if (sourceTagRanges is null || !sourceTagRanges.HasTags())
            {
                return null;
            }

            if (target is not string[] strings)
            {
                return null;
            }

            if (context.ThisObject is null)
            {
                return null;
            }

            var sourceType = currentEvent.InputOriginSourceType;
            var isServerVariable = sourceType == InputOriginSourceType.SERVER_VARIABLE;

            // These snapshots are built once and shared by every element's method snapshot, so all
            // element events show the same receiver and arguments.
            var thisObject = this.SnapshotCreator.CreateObject(context.ThisObject, this.Rule.SigInfo?.ClassType);
            thisObject.Tracked = true;
            var args = this.SnapshotCreator.CreateArgs(context.ParamArray, this.Rule.SigInfo?.ParameterTypes);

            var keyName = this.GetKeyName(context);
            var shouldIncludeTagsForXss = this.ShouldXssTagsBeIncluded(sourceType, keyName);
            var sourceTags = sourceTagRanges.TagRangeList;
            var updatePlan = new TraceUpdatePlan();

            for (int i = 0; i < strings.Length; i++)
            {
                var current = strings[i];
                if (string.IsNullOrEmpty(current))
                {
                    continue;
                }

                if (isServerVariable)
                {
                    // For server-variable sources, values such as "443" get no trace at all.
                    if (_isNumeric.IsMatch(current))
                    {
                        continue;
                    }
                }

                // Each element gets every kept source tag spanning its whole length rather than a
                // sub-range.
                var tags = this.CreateTagRanges(current, sourceTags, shouldIncludeTagsForXss);

                var method = this.CaptureMethodSnapshot(context, current, thisObject, args);
                var evt = this.CreatePropagationEvent(tracking, method, tags, sourceType, keyName);
                var trace = new AssessTrace(tracking.PreviousTraces, evt);

                // Each element string is keyed in the plan to its own trace, and all of these
                // traces share tracking.PreviousTraces as parents.
                updatePlan.AddTrace(current, trace);
            }

            return updatePlan;
        }

        private AssessEvent CreatePropagationEvent(TrackingContext tracking, MethodSnapshot method, TagRanges tags, InputOriginSourceType sourceType, string keyName)
        {
            // Every element event takes a fresh id from the provider, so ids differ even when two
            // elements have the same text.
            var evt = new AssessEvent(method, this._eventIdProvider.GetNewEventId(), tracking.PreviousTraces, this.Rule)
            {
                TagRanges = tags,
                InputOriginSourceType = sourceType,
                InputOriginSourceName = keyName,
            };
            evt.AddOperationProperty(this.Rule.Operation);
            return evt;
        }

        private MethodSnapshot CaptureMethodSnapshot(DataflowContext context, string s, SensorClrObject thisObject, SensorClrObject[] args)
        {
            var result = this.SnapshotCreator.CreateObject(s, null);
            // The stack trace is captured only when ShouldCaptureStackTraces is set, and is
            // otherwise null.
            return new MethodSnapshot(thisObject, args, result, context.TimeUtcTicks, this.ShouldCaptureStackTraces ? context.GetStackTrace(this._stackTraceCache) : null);
        }

        private TagRanges CreateTagRanges(string s, List<TagRange> sourceTags, bool shouldIncludeXssTags)
        {
            var ranges = new TagRanges();
            for (int i = 0; i < sourceTags.Count; i++)
            {
                var tagRange = sourceTags[i];
                var tag = tagRange.Tag;
                if (!this.ShouldIncludeTag(tag, shouldIncludeXssTags))
                {
                    continue;
                }

                // end is s.Length - 1, e.g. 2 for "abc"; Create skips empty strings, so end is
                // never -1.
                var end = s.Length - 1;
                ranges.AddTagRange(0, end, tag);
            }

            return ranges;
        }

        private string GetKeyName(DataflowContext context)
        {
            string result;
            if (this._byString)
            {
                // For string lookups the first argument is the key itself, e.g. a lookup with
                // "User-Agent" yields "User-Agent".
                result = context.ParamArray[0] as string;
            }
            else if (this._byInt || this._byString)
            {
                // For integer lookups the key is read from the collection's Keys at that position,
                // e.g. index 0 yields the first key name.
                var index = Convert.ToInt32(context.ParamArray[0]);
                var nvc = (System.Collections.Specialized.NameValueCollection)context.ThisObject;
                result = nvc?.Keys[index];
            }
            else
            {
                result = null;
            }

            return result;
        }

        private bool ShouldXssTagsBeIncluded(InputOriginSourceType sourceType, string keyName)
        {
            // XSS tags are kept for every non-header source; for headers they are kept only when
            // the key is Referer in any letter case, e.g. "referer".
            return (sourceType != InputOriginSourceType.HEADER) || string.Equals(keyName, "Referer", System.StringComparison.OrdinalIgnoreCase);
        }

        private bool ShouldIncludeTag(EventTag tag, bool shouldIncludeXssTags)
        {
            // Only the Xss tag depends on the flag; every other tag is always kept.
            if (tag == EventTag.Xss)
            {
                return shouldIncludeXssTags;
            }

            return true;
        }
    }
}
