/*
 * Decides whether an intercepted method call matches a data-flow trigger rule and, when it does,
 * turns the call into a reported finding. EvaluateTriggerRule drives the path. First,
 * IsRuleSatisfied checks the receiver's type, the receiver, the return value and the parameters
 * against Rule, filling a TrackingContext with the taint traces of tracked inputs. Next,
 * IsFindingExcluded consults the exclusion manager. Then CreateTriggerEvent snapshots the call.
 * Finally, AddSensorFindingToRequest builds the finding, hands it to each sensor plugin and sends
 * it. Derived classes set Rule in their constructors and choose in Execute whether to run this
 * path or their own variant of it.
 */
using LanlaTra.Sensors;
using LanlaTra.DataFlow;
using LanlaTra.Findings;
using LanlaTra.Model;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Exclusions;
using LanlaTra.Sensors.Utilities;
using LanlaTra.Utilities;
using DalteNo.Policy;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Finding.Event;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DalteNo.Utilities;
using DalteNo.CommonConfig;

namespace LanlaTra.DataFlow
{
    /// <summary>
    /// The fields are fixed at construction. Rule is the exception: derived constructors assign it,
    /// and every evaluation step reads it, so it must be set before Execute runs.
    /// </summary>
    public abstract class BaseTriggerAction : IDataFlowAction
    {
        protected readonly SensorsInitState _sensorState;
        /// <summary>
        /// The plugin sequence is materialized once here, so the finding loop can index it on every
        /// trigger without enumerating the source again.
        /// </summary>
        protected readonly List<ISensorPlugin> _sensorPlugins;
        protected readonly IAssessContext _assessContext;
        protected readonly IRequestContext _requestContext;
        protected readonly FindingHelper _findingHelper;

        public abstract void Execute(ref DataFlowContext context);

        public BaseTriggerAction(SensorsInitState sensorState, IEnumerable<ISensorPlugin> sensorPlugins, IAgentContext agentContext, FindingHelper findingHelper)
        {
            _sensorState = sensorState;
            _sensorPlugins = sensorPlugins.ToList();
            _assessContext = agentContext.Assess;
            _requestContext = agentContext.Request;
            _findingHelper = findingHelper;
        }

        /// <summary>
        /// The parsed policy for a given trigger rule
        /// </summary>
        public TriggerRule Rule { get; protected set; }

        /// <summary>
        /// Evaluate the Rule against the current DataFlowContext.
        /// If it matches, create a finding and call the sensor plugins ProcessFinding.
        /// </summary>
        protected void EvaluateTriggerRule(ref DataFlowContext context)
        {
            // A fresh tracking context for each evaluation collects the traces and
            // tracked-parameter indexes found while matching. It is passed by reference so later
            // steps see what matching recorded.
            var tracking = new TrackingContext();
            bool isTriggered = IsRuleSatisfied(ref context, ref tracking);
            if (!isTriggered)
            {
                return;
            }

            // Exclusions are checked only after a match, so their cost is paid only for calls that
            // would otherwise report.
            if (IsFindingExcluded(ref tracking, context.StackTrace))
            {
                return;
            }

            AssessEvent triggerEvent = CreateTriggerEvent(ref context, ref tracking);
            // Traces gathered during matching become the history of the new finding. When nothing
            // was tracked the list can be null, and the finding then holds only the trigger event.
            AddSensorFindingToRequest(tracking.PreviousTraces, triggerEvent);
        }

        /// <summary>
        /// Checks run in a fixed order and the first hit wins: a rule disabled for the URL, then a
        /// code exclusion on the stack trace, then input exclusions that depend on where the
        /// tainted data came from. With no exclusion manager, nothing is excluded.
        /// </summary>
        public bool IsFindingExcluded(ref TrackingContext tracking, string[] stackTrace)
        {
            ExclusionManager excMgr = ExclusionManager.Instance;
            if (excMgr == null)
            {
                return false;
            }

            string uri = _requestContext.Current?.Uri;

            if (excMgr.IsDisabledByUrl(ExclusionMode.Assess, Rule.Name, uri))
            {
                return true;
            }

            if (excMgr.IsCodeExclusion(ExclusionMode.Assess, Rule.Name, stackTrace))
            {
                return true;
            }

            // Input exclusions need taint history, so a trigger with no previous traces can only
            // be excluded by URL or by code.
            if (tracking.PreviousTraces?.Count > 0)
            {
                var sourceEvents = ExtractSourceNames(tracking.PreviousTraces).ToArray();
                Logging.Log(LoggingLevel.Verbose, () => "SourceEvents: [ " + string.Join(",", sourceEvents.Select(e => string.Format("[{0},{1}]", e.Type, e.Name)).ToArray()) + " ]");

                // If no event carries a complete source, nothing can be attributed to an excluded
                // input, so the finding stands. Example: a single header source with an empty name
                // is dropped by IsCompleteSource, which leaves zero sources.
                if (sourceEvents?.Length == 0)
                {
                    return false;
                }

                // Each input category applies only when every source belongs to it. Example:
                // sources [HttpQueryString "q"] with a query-string exclusion for this rule and
                // URI return true. Sources [HttpQueryString "q", RequestBody] fit neither the
                // query-string nor the body category and fall through.
                if (excMgr.HasQuerystringExclusions(ExclusionMode.Assess))
                {
                    if (Array.TrueForAll(sourceEvents, e => e.Type == InputOriginSourceType.HttpParameter || e.Type == InputOriginSourceType.HttpQueryString))
                    {
                        if (excMgr.IsQuerystringExclusion(ExclusionMode.Assess, Rule.Name, uri))
                        {
                            return true;
                        }
                    }
                }

                // Body exclusions match on rule and URI only; source names are not consulted.
                if (excMgr.HasBodyExclusions(ExclusionMode.Assess))
                {
                    if (Array.TrueForAll(sourceEvents, e => e.Type == InputOriginSourceType.RequestBody))
                    {
                        if (excMgr.IsBodyExclusion(ExclusionMode.Assess, Rule.Name, uri))
                        {
                            return true;
                        }
                    }
                }

                if (excMgr.HasHeaderExclusions(ExclusionMode.Assess))
                {
                    // The named-input categories go beyond type: every source's name must itself
                    // be excluded. Example: with sources on headers "A" and "B" and only "A"
                    // excluded, the finding is kept.
                    if (Array.TrueForAll(sourceEvents, e => e.Type == InputOriginSourceType.RequestHeader || e.Type == InputOriginSourceType.ResponseHeader))
                    {
                        if (Array.TrueForAll(sourceEvents, e => excMgr.IsInputExclusion(ExclusionMode.Assess, Rule.Name, uri, DalteNo.TeamServerMessages.ExclusionInputType.HEADER, e.Name))) {
                            return true;
                        }
                    }
                }

                if (excMgr.HasParameterExclusions(ExclusionMode.Assess))
                {
                    if (Array.TrueForAll(sourceEvents, e => e.Type == InputOriginSourceType.HttpParameterName || e.Type == InputOriginSourceType.RequestBodyKey))
                    {
                        if (Array.TrueForAll(sourceEvents, e => excMgr.IsInputExclusion(ExclusionMode.Assess, Rule.Name, uri, DalteNo.TeamServerMessages.ExclusionInputType.PARAMETER, e.Name)))
                        {
                            return true;
                        }
                    }
                }

                if (excMgr.HasCookieExclusions(ExclusionMode.Assess))
                {
                    if (Array.TrueForAll(sourceEvents, e => e.Type == InputOriginSourceType.RequestCookieName || e.Type == InputOriginSourceType.ResponseCookieName))
                    {
                        if (Array.TrueForAll(sourceEvents, e => excMgr.IsInputExclusion(ExclusionMode.Assess, Rule.Name, uri, DalteNo.TeamServerMessages.ExclusionInputType.COOKIE, e.Name)))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A small pair of source type and name, used only by the exclusion checks.
        /// </summary>
        private struct SourceInfo {
            public InputOriginSourceType Type;
            public string Name;
        };

        /// <summary>
        /// Lazily yields sources in trace order, then in event order within each trace, skipping
        /// events that IsCompleteSource rejects. Duplicates are kept.
        /// </summary>
        static IEnumerable<SourceInfo> ExtractSourceNames(List<AssessTrace> previousTraces) {

            for (int i = 0; i < previousTraces.Count; i++) {
                AssessTrace trace = previousTraces[i];
                for (int j = 0; j < trace.Events.Count; j++) {
                    AssessEvent evt = trace.Events[j];
                    if (IsCompleteSource(evt)) {
                        yield return new SourceInfo() { Type = evt.InputOriginSourceType, Name = evt.InputOriginSourceName };
                    }
                }
            }            
        }

        /// <summary>
        /// Named kinds of input count only when they carry a name, because exclusions for them
        /// compare by name. Unknown never counts, and every other type counts whether or not it has
        /// a name.
        /// </summary>
        static bool IsCompleteSource (AssessEvent evt) {
            switch (evt.InputOriginSourceType) {
                case InputOriginSourceType.RequestCookieName:
                case InputOriginSourceType.ResponseCookieName:
                case InputOriginSourceType.RequestHeader:
                case InputOriginSourceType.ResponseHeader:
                case InputOriginSourceType.HttpParameterName:
                case InputOriginSourceType.RequestBodyKey:
                case InputOriginSourceType.File:
                    return !string.IsNullOrEmpty(evt.InputOriginSourceName);
                case InputOriginSourceType.Unknown:
                    return false;
                default:
                    return true;
            }
        }

        protected AssessEvent CreateTriggerEvent(ref DataFlowContext context, ref TrackingContext tracking)
        {
            // Captures the call as it stands in the context, using the rule's signature info. The
            // trigger event is then built from this snapshot.
            var snapshot = SnapshotCreator.Instance.CaptureMethodCall(ref context, Rule.SigInfo, true, true);
            AssessEvent triggerEvent = AssessEventFactory.CreateForTrigger(Rule, snapshot, tracking.PreviousTraces, _assessContext);

            // When history is present, the snapshot's tracked state is refreshed from tracking.
            // The trigger also inherits the tag ranges of the top event of the last trace added
            // during matching.
            if (tracking.PreviousTraces != null && tracking.PreviousTraces.Count > 0)
            {
                snapshot.UpdateTracked(ref tracking);
                AssessEvent previousEvent = tracking.PreviousTraces[tracking.PreviousTraces.Count - 1].TopEvent;
                triggerEvent.TagRanges = new TagRanges();
                triggerEvent.TagRanges.AddTagRanges(previousEvent.TagRanges);
            }

            return triggerEvent;
        }

        protected void AddSensorFindingToRequest(List<AssessTrace> previousTraces, AssessEvent traceEvent)
        {
            // A null list yields a single-event trace; otherwise the trigger event is appended to
            // the collected history.
            var trace = previousTraces == null ? new AssessTrace(traceEvent) : new AssessTrace(previousTraces, traceEvent);
            if (Config.Instance.GetBoolValue("agent.logger.log_tag_ranges"))
            {
                trace.LogTraceTagRanges();
            }

            var finding = new FindingSensors(Rule.Name, CmdUtil.ServerPath, this._sensorState.Application.PhysicalPath);
            finding.Events = trace.Events;
            // A source event whose origin is a database marks data that was read back from
            // storage. The first such event supplies the extra properties.
            var storedXssEvent = trace.Events.FirstOrDefault(e => e.EventType == SensorEventType.Source && e.InputOriginSourceType == InputOriginSourceType.Database);
            if (storedXssEvent != null)
            {
                SetStoredXssProperties(finding, storedXssEvent);
            }

            trace.LogTrace();
            Logging.Log(LoggingLevel.Information, () =>  $"Dataflow Finding '{finding.RuleId}' for {_requestContext.Current?.Uri ?? "unknown"}. Framework: {_requestContext.Current?.Activity?.Framework}");

            // Plugins see the finding before it is sent, in the order they were supplied.
            for (int i = 0; i < _sensorPlugins.Count; i++)
            {
                _sensorPlugins[i].ProcessFinding(finding);
            }

            _findingHelper.SendFinding(_requestContext.Current, finding);
        }

        private static void SetStoredXssProperties(FindingSensors finding, AssessEvent storedXssSourceEvent)
        {
            if (storedXssSourceEvent != null)
            {
                // Only the reflected-xss rule id is renamed. Findings under other rule ids keep
                // their id but still gain the stored-data properties.
                if (finding.RuleId == "reflected-xss")
                {
                    finding.RuleId = "stored-xss";
                }
                // Each supplemental entry is cast directly. The source event is therefore expected
                // to carry all six keys, with string values and a DateTime for the write time.
                finding.Properties.Add("readQuery", (string)storedXssSourceEvent.SupplementalData["readQuery"]);
                finding.Properties.Add("readColumn", (string)storedXssSourceEvent.SupplementalData["readColumn"]);
                finding.Properties.Add("readTable", (string)storedXssSourceEvent.SupplementalData["readTable"]);
                finding.Properties.Add("writeQuery", (string)storedXssSourceEvent.SupplementalData["writeQuery"]);
                // The write time is sent as epoch time in text form rather than as a DateTime.
                finding.Properties.Add("writeDateTimeUtc", DateTimeUtil.ConvertToEpochTime((DateTime)storedXssSourceEvent.SupplementalData["writeDateTimeUtc"]).ToString());
                finding.Properties.Add("writeRequestUrl", (string)storedXssSourceEvent.SupplementalData["writeRequestUrl"]);
            }
        }

        /*
         * True if:
         * 1. InstanceOf class matches (if necessary)
         * 2. ThisObject pattern matches what is passed to the method
         * 3. Return parameter satisfied
         * 4. Method parameters satisfied
         */
        public bool IsRuleSatisfied(ref DataFlowContext context, ref TrackingContext tracking)
        {
            // The class-name check is skipped when the rule names no class or the receiver is
            // null. Otherwise the runtime type's full name must equal the rule's name exactly, so
            // subclasses of the named class do not match.
            if (!string.IsNullOrEmpty(Rule.InstanceOfClassName))
            {
                if (context.ThisObject != null)
                {
                    Type type = context.ThisObject.GetType();
                    // FullName of Type is namespace + class
                    if (Rule.InstanceOfClassName != type.FullName)
                    {
                        return false;
                    }
                }
            }
            // The checks short-circuit in this order. Traces from the receiver are recorded before
            // any from parameters, and a failed receiver check leaves the parameters unexamined.
            return EvaluateThisObjectPattern(context.ThisObject, ref tracking)
                && EvaluateReturnObjectPattern(context.ReturnObject)
                && EvaluateParameters(context.ParamArray, ref tracking);
        }

        /// <summary>
        /// Without a return-object pattern or its good-value regex, the return value passes. With
        /// one, a return value whose text matches the good pattern defeats the trigger.
        /// </summary>
        private bool EvaluateReturnObjectPattern(object retObject)
        {
            bool doesRetObjectMatch = true;
            if (Rule.ReturnObject != null)
            {
                // ToString on retValue could be expensive - so avoid calling if no pattern is necessary.
                if (doesRetObjectMatch && Rule.ReturnObject.GoodValueRegex != null)
                {

                    // if our return value matches a good pattern, the trigger is not satisfied
                    doesRetObjectMatch = !Rule.ReturnObject.GoodValueRegex.IsMatch(GetObjectAsString(retObject));
                }
            }
            return doesRetObjectMatch;
        }

        /// <summary>
        /// Any exception from ToString, including the one from calling it on null, yields an empty
        /// string. Pattern checks on null values therefore run against "".
        /// </summary>
        private static string GetObjectAsString(object obj)
        {
            string s = string.Empty;
            try
            {
                s = obj.ToString();
            }
            catch (Exception)
            {
                // if the toString call fails, who cares?
            }
            return s;
        }

        /// <summary>
        /// A receiver pattern fails when there is no receiver. When tracking is required, the
        /// receiver must be in the trace map and its trace is recorded. When tracking is not
        /// required, ctrace stays null, so the tag checks see null ranges.
        /// </summary>
        private bool EvaluateThisObjectPattern(object thisObject, ref TrackingContext tracking)
        {
            bool doesThisObjectMatch = true;
            if (Rule.ThisObject != null)
            {
                if (thisObject == null)
                {
                    return false;
                }
                AssessTrace ctrace = null;
                if (Rule.ThisObject.RequiresTracked)
                {
                    if (_assessContext.TraceMap.TryGetValue(thisObject, out ctrace))
                    {
                        tracking.ThisObjectTracked = true;
                        tracking.AddTrace(ctrace);
                    }
                    else
                    {
                        doesThisObjectMatch = false;
                    }
                }
                if (doesThisObjectMatch)
                {
                    doesThisObjectMatch = EvaluateTagRangeRequirements(Rule.ThisObject, ctrace?.TopEvent?.TagRanges);
                }
            }
            return doesThisObjectMatch;
        }

        /// <summary>
        /// A rule with no parameter patterns passes. A rule with patterns fails when the call has
        /// no argument array.
        /// </summary>
        private bool EvaluateParameters(object[] paramArray, ref TrackingContext tracking)
        {
            if (Rule.Parameters != null)
            {
                if (paramArray == null)
                {
                    return false;
                }
                if (Rule.Connector == PatternConnector.And)
                {
                    return EvaluateParametersWithAndConnector(paramArray, ref tracking);
                }
                else
                {
                    return EvaluateParametersWithOrConnector(paramArray, ref tracking);
                }
            }
            return true;
        }
        /// <summary>
        /// Every pattern must hold, and evaluation stops at the first failure, so traces from
        /// parameters that already passed may be in tracking.
        /// </summary>
        private bool EvaluateParametersWithAndConnector(object[] paramArray, ref TrackingContext tracking)
        {
            for(int i = 0; i < Rule.Parameters.Length; i++)
            {
                if (!IsParameterSatisfied(paramArray, Rule.Parameters[i], ref tracking))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Any single pattern suffices, and evaluation stops at the first success, so later
        /// parameters are neither checked nor recorded as tracked.
        /// </summary>
        private bool EvaluateParametersWithOrConnector(object[] paramArray, ref TrackingContext tracking)
        {
            for (int i = 0; i < Rule.Parameters.Length; i++)
            {
                if (IsParameterSatisfied(paramArray, Rule.Parameters[i], ref tracking))
                {
                    return true;
                }
            }
            return false;
        }

        private bool IsParameterSatisfied(object[] paramArray, ObjectPattern pattern, ref TrackingContext tracking)
        {
            bool isInputSatisfied = true;
            // Pattern indexes are one-based: pattern index 1 reads paramArray[0].
            int paramIndex = pattern.ParameterIndex - 1;
            object param = paramArray[paramIndex];
            if (param == null)
            {
                return false;
            }
            AssessTrace ctrace = null;
            // A required but untracked argument fails the pattern. A tracked one records its
            // zero-based index and its trace for the finding.
            if (pattern.RequiresTracked)
            {
                if (_assessContext.TraceMap.TryGetValue(param, out ctrace))
                {
                    tracking.AddTrackedParameter(paramIndex);
                    tracking.AddTrace(ctrace);
                }
                else
                {
                    isInputSatisfied = false;
                }
            }
            if (isInputSatisfied && pattern.StartsWithTaint)
            {
                // input is only satisified if DoesValueStartWithTaint returns true.
                isInputSatisfied = DoesValueStartWithTaint(pattern, param, ctrace);
            }

            // A value whose text matches the good-value regex fails the pattern.
            if (isInputSatisfied && pattern.GoodValueRegex != null)
            {
                isInputSatisfied = !pattern.GoodValueRegex.IsMatch(GetObjectAsString(param));
            }

            if (isInputSatisfied)
            {
                // Tag ranges are narrowed to the part of the value the call actually uses before
                // tag requirements are checked. Without a trace they stay null.
                TagRanges sanitizedTagRanges = null;
                if (ctrace != null && ctrace.TopEvent != null)
                {
                    // For substring-style calls, the second and third arguments are read as start
                    // and length. Example: start 2 and length 3 limit the tags to characters 2
                    // through 4.
                    if (Rule.PerformPreMatchSubstring && paramArray.Length >=3)
                    {
                        var paramStartIndex = (int)paramArray[1];
                        var paramLength = (int)paramArray[2];
                        sanitizedTagRanges = new TagRanges();
                        sanitizedTagRanges.Subset(ctrace.TopEvent.TagRanges, paramStartIndex, paramLength);
                    } 
                    else if (pattern.RequiresTaintBeforeQs) {                        
                        // Only give TagRange values up to the first occurrence of ?
                        var querystringStart = GetObjectAsString(param).IndexOf('?');                        
                        // Example: "/a?b=1" has '?' at index 2, so only tags on "/a" count. A '?'
                        // at index 0, or no '?' at all, leaves the full ranges in place.
                        if (querystringStart > 0) {                            
                            int paramStartIndex = 0;
                            int paramLength = querystringStart;
                            sanitizedTagRanges = new TagRanges();
                            sanitizedTagRanges.Subset(ctrace.TopEvent.TagRanges, paramStartIndex, paramLength);
                            
                            // Taint that appears only after the '?' does not fire the trigger.
                            if (!sanitizedTagRanges.HasTags()) // if there are no tags up until ?, the trigger should not fire
                                return false;
                        } else { // no ? character found, so no need to further sanitize
                            sanitizedTagRanges = ctrace.TopEvent.TagRanges;
                        }
                    }
                    else
                    {
                        sanitizedTagRanges = ctrace.TopEvent.TagRanges;
                    }
                }
                isInputSatisfied = EvaluateTagRangeRequirements(pattern, sanitizedTagRanges);
            }
            return isInputSatisfied;
        }

        private static bool DoesValueStartWithTaint(ObjectPattern pattern, object param, AssessTrace previousTrace)
        {
            if (previousTrace!= null && previousTrace.TopEvent != null)
            {
                var ev = previousTrace.TopEvent;
                // Untrusted data at boundary 0 means the value begins tainted.
                var tags = ev.TagRanges.GetTagsAtBoundary(0);
                if (tags != null && tags.Contains("UNTRUSTED"))
                {
                    return true;
                }
                // Otherwise, the length of the UnsafeStart regex match gives a second boundary to
                // test. Example: a 7-character match checks the tags at boundary 7.
                if (pattern.UnsafeStart != null)
                {
                    string str = GetObjectAsString(param);
                    Match match = pattern.UnsafeStart.Match(str);
                    if (match.Success)
                    {
                        tags = ev.TagRanges.GetTagsAtBoundary(match.Length);
                        if (tags != null && tags.Contains("UNTRUSTED"))
                        {
                            return true;
                        }
                    }
                }

            }
            return false;
        }

        /// <summary>
        /// A pattern with no required and no disallowed tags passes even without ranges. Otherwise
        /// a single boundary must carry all required tags and none of the disallowed ones, and null
        /// ranges fail.
        /// </summary>
        private static bool EvaluateTagRangeRequirements(ObjectPattern pattern, TagRanges tagRanges)
        {
            if (pattern.RequiredTags.Length == 0 && pattern.DisallowedTags.Length == 0)
            {
                return true;
            }
            if (tagRanges != null)
            {
                List<int> boundaries = tagRanges.GetRangeBoundaries();
                for(int i = 0; i < boundaries.Count; i++)
                {
                    HashSet<string> tags = tagRanges.GetTagsAtBoundary(boundaries[i]);
                    if (tags != null)
                    {
                        if (pattern.MatchesAllRequiredTags(tags, pattern.RequiresTracked))
                        {
                            if (!pattern.MatchesAnyDisallowedTags(tags))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

    }
}
