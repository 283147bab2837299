/*
 * Creates a trace for each string in a String[] returned from a tracked NameValueCollection, such
 * as GetValues. Create reads the collection's top event and snapshots the collection and arguments
 * once. It then works out the key name from the first argument. For each kept element it builds a
 * tag range covering the whole element, a method snapshot and a propagation event, and it adds one
 * trace per element to the plan. The key name feeds both the event's source name and the rule for
 * keeping CROSS_SITE tags on request headers.
 */
using System;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using DalteNo.Policy;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
    /// <summary>
    /// This class handles the case where there is a call such as:
    /// nvc.GetValues("a");
    /// We need to carry over the taint from nvc key "a" onto the new value.
    ///
    /// This class also checks if an NVC is being accessed by numeric index.
    /// </summary>
    public class StringArrayFromNvcTraceCreator : BaseTraceCreator
    {
        /// <summary>
        /// Matches strings made only of the digits 0 to 9, e.g. "42" but not "-1" or "4a"; the
        /// regex is compiled once and shared by all instances.
        /// </summary>
        private static readonly Regex _isNumeric = new Regex("^[0-9]+$", RegexOptions.Compiled);

        private readonly bool _byString;
        private readonly bool _byInt;
        private readonly IStackTraceCache _stackTraceCache;

        public StringArrayFromNvcTraceCreator(
            DataFlowRule rule,
            IAssessContext assessContext,
            Common.Configurations.IConfiguration config,
            ISnapshotCreator snapshotCreator,
            IStackTraceCache stackTraceCache,
            string indexType)
            : base(rule, assessContext, config, snapshotCreator)
        {
            // indexType is the rule's first parameter type; when it is neither String nor Int32,
            // both flags stay false and GetKeyName yields null.
            this._byString = indexType == "System.String";
            this._byInt = indexType == "System.Int32";
            this._stackTraceCache = stackTraceCache;
        }

        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
        {
            var trace = tracking.GetTraceForThis();
            var topEvt = trace?.TopEvent;
            // A missing trace or top event means the collection is not tracked, so no plan is
            // made.
            if (topEvt == null) // if there is a problem, just exit the rule
            {
                return null;
            }

            var tags = topEvt.TagRanges;
            // Also binds the return value as strings; a non-array result or an untagged source
            // yields no plan.
            if (!tags.HasTags() || !(target is string[] strings))
            {
                return null;
            }

            var sourceIsRequestParameter = topEvt.InputOriginSourceType == InputOriginSourceType.Request_Parameter;
            // The snapshots of the collection and arguments are made once and shared by every
            // per-element event below.
            var thisObject = this.SnapshotCreator.CreateObject(context.ThisObject, this.Rule.SigInfo.ClassType, false);
            thisObject.Tracked = true;

            var args = this.SnapshotCreator.CreateArgs(context.ParamArray, this.Rule.SigInfo.ParameterTypes, false);

            var keyName = this.GetKeyName(context);
            var includeXssTags = this.ShouldXssTagsBeIncluded(topEvt.InputOriginSourceType, keyName);
            var sourceTags = tags.TagRangeList;

            var plan = new TraceUpdatePlan();

            for (var i = 0; i < strings.Length; i++)
            {
                var s = strings[i];
                if (string.IsNullOrEmpty(s))
                {
                    continue;
                }

                // Numeric values from request parameters are dropped, e.g. GetValues("id")
                // returning {"5","abc"} gives a trace for "abc" only.
                if (sourceIsRequestParameter && _isNumeric.IsMatch(s))
                {
                    continue;
                }

                var newTags = this.CreateTagRanges(s, sourceTags, includeXssTags);
                var method = this.CaptureMethodSnapshot(context, s, thisObject, args);
                var evt = this.CreatePropagationEvent(tracking, method, newTags, topEvt.InputOriginSourceType, keyName);
                // Each element gets its own trace, linked to the collection's previous traces and
                // keyed in the plan by the element string.
                var traceToFollow = new AssessTrace(tracking.PreviousTraces, evt);
                plan.AddTrace(s, traceToFollow);
            }

            return plan;
        }

        private AssessEvent CreatePropagationEvent(TrackingContext tracking, MethodSnapshot method, TagRanges tags, InputOriginSourceType sourceType, string keyName)
        {
            var evt = new AssessEvent(method, this.AssessContext.GetNewEventId(), tracking.PreviousTraces, this.Rule)
            {
                TagRanges = tags,
                InputOriginSourceType = sourceType,
                InputOriginSourceName = keyName,
            };
            evt.AddOperationProperty(this.Rule.Operation);
            return evt;
        }

        private MethodSnapshot CaptureMethodSnapshot(DataFlowContext context, string s, SensorClrObject thisObject, SensorClrObject[] args)
        {
            var str = this.SnapshotCreator.CreateObject(s, null, false);

            var stackTrace = this._shouldCaptureStackTraces
                            ? context.GetStackTrace(this._stackTraceCache)
                            : null;

            return new MethodSnapshot(
                thisObject,
                args,
                str,
                context.TimeUtcTicks,
                stackTrace);
        }

        private TagRanges CreateTagRanges(string s, System.Collections.Generic.List<TagRange> sourceTags, bool shouldIncludeXssTags)
        {
            var newTags = new TagRanges();
            // Every kept tag spans the whole element, so for "abc" the range is 0..2 and the
            // source ranges' positions are not carried over.
            var endIndex = s.Length - 1;
            for (int i = 0; i < sourceTags.Count; i++)
            {
                var tag = sourceTags[i].Tag;

                if (this.ShouldIncludeTag(tag, shouldIncludeXssTags))
                {
                    newTags.AddTagRange(0, endIndex, tag);
                }
            }

            return newTags;
        }

        private string GetKeyName(DataFlowContext context)
        {
            string keyValue = null;
            if (this._byString && !this._byInt)
            {
                keyValue = context.ParamArray[0] as string;
            }
            else if (this._byInt && !this._byString)
            {
                // The integer argument picks the key at that position, e.g. GetValues(1) on keys
                // {"a","b"} gives "b".
                var index = Convert.ToInt32(context.ParamArray[0]);
                keyValue = ((NameValueCollection)context.ThisObject).Keys[index];
            }

            return keyValue;
        }

        private bool ShouldXssTagsBeIncluded(Common.TeamServerMessages.Finding.Event.InputOriginSourceType sourceType, string keyName)
        {
            // CROSS_SITE tags are kept for every source type except request headers; for headers
            // they are kept only when the key is Referer in any letter case, e.g. "referer".
            return
                sourceType != InputOriginSourceType.Request_Header ||
                string.Equals(keyName, "Referer", StringComparison.OrdinalIgnoreCase);
        }

        private bool ShouldIncludeTag(string tag, bool shouldIncludeXssTags)
        {
            // Tags other than CROSS_SITE are always kept.
            return tag != "CROSS_SITE" || shouldIncludeXssTags;
        }
    }
}
