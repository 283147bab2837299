/*
 * Runs one trigger rule against an intercepted call and, when it fires, builds and reports a
 * data-flow finding. Execute applies cheap gates first (the stack blacklist, then the optional
 * cancel condition). It then asks the injected evaluator whether tracked data reached the trigger,
 * which fills a TrackingContext passed by ref. The PreviousTraces gathered there drive both the
 * exclusion checks and the trace attached to the finding. CreateFinding merges those traces with
 * the new event, may relabel the finding as stored XSS, lets each sensor plugin process it and
 * then hands it to the vulnerability reporter.
 */
namespace LanlaTra.DataFlow
{
    using LanlaTra.Sensors;
    using LanlaTra.Assess.Reporting;
    using DalteNo.Policy;
    using LanlaTra.Sensors;
    using LanlaTra.Model;
    using LanlaTra.Utilities;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using LanlaTra.Sensors.Exclusions;
    using DalteNo.Utilities;
    using DalteNo.TeamServerMessages.Finding.Event;
    using Telrario.BuildConstants;
    using Model.Trace;
    using LanlaTra.Sensors.Utilities;
    using DalteNo.TeamServerMessages;
    using DalteNo.CommonConfig;

    public class ComposableTriggerAction : IDataFlowAction
    {
        /// <summary>
        /// The rule supplies the name used for exclusion lookups and as the finding id, plus the
        /// stack blacklist and the scoping flag.
        /// </summary>
        private readonly TriggerRule _rule;
        /// <summary>
        /// Optional; when null, Execute treats it as not cancelling.
        /// </summary>
        private readonly IBeforeTriggerEvaluation _beforeTriggerCondition;
        private readonly ITriggerEvaluator _triggerEvaluator;
        private readonly ITriggerEventCreator _triggerEventCreator;
        private readonly SensorsInitState _sensorState;

        /// <summary>
        /// Materialised into a list once, so CreateFinding can index it for every finding.
        /// </summary>
        private readonly List<ISensorPlugin> _sensorPlugins;
        private readonly IRequestContext _requestContext;
        private readonly IAssessContext _assessContext;

        private readonly IVulnerabilityReporter _vulnerabilityReporter;
        private readonly IExclusionManager _exclusionManager;

        private readonly IConfig _config;

        /// <summary>
        /// Computed once at construction; it is false when the blacklist is null or has zero
        /// length, so Execute skips Matches for such rules.
        /// </summary>
        private readonly bool _checkBlacklist;
        
        
        /// <summary>
        /// Only the evaluator and the event creator are null-checked. agentContext is dereferenced
        /// here, so its Request and Assess are captured once for the life of the action.
        /// </summary>
        public ComposableTriggerAction(
            TriggerRule rule, 
            IBeforeTriggerEvaluation beforeTriggerEvaluationCondition, 
            ITriggerEvaluator triggerEvaluator, 
            ITriggerEventCreator triggerEventCreator,
            SensorsInitState sensorInitState, 
            IEnumerable<ISensorPlugin> sensorPlugins, 
            IAgentContext agentContext,
            IVulnerabilityReporter vulnerabilityReporter,
            IExclusionManager exclusionManager,
            IConfig config)
        {
            _rule = rule;
            _beforeTriggerCondition = beforeTriggerEvaluationCondition;
            _triggerEvaluator = triggerEvaluator
                ?? throw new ArgumentNullException(nameof(triggerEvaluator));
            _triggerEventCreator = triggerEventCreator 
                ?? throw new ArgumentNullException(nameof(triggerEventCreator));
            _sensorState = sensorInitState;
            _sensorPlugins = sensorPlugins.ToList();
            _requestContext = agentContext.Request;
            _assessContext = agentContext.Assess;
            _vulnerabilityReporter = vulnerabilityReporter;
            _exclusionManager = exclusionManager;
            _config = config;
            _checkBlacklist = rule.StackBlacklist != null && rule.StackBlacklist.Length > 0;
        }

        /// <summary>
        /// Each gate returns early with no finding. The stack and cancel checks run before the
        /// ScopeHelper is created, so those exits never touch assessment scope state.
        /// </summary>
        public void Execute(ref DataFlowContext context)
        {
            // check the stack blacklist
            if (_checkBlacklist)
            {
                if (_rule.StackBlacklist.Matches(context.StackTrace))
                {
                    return;
                }
            }

            // check for cancellation using the custom cancel condition
            if (_beforeTriggerCondition?.ShouldCancelTrigger(ref context) ?? false)
            {
                return;
            }

            // set the assessment context state to indicate whether the trigger is scoped (loggable) or not
            using ScopeHelper scopeHelper = new ScopeHelper(_assessContext, !_rule.IsScoped);

            // check for trigger satisfaction
            TrackingContext trackingContext = default;
            // The evaluator fills trackingContext through ref, including PreviousTraces. Because
            // TrackingContext is a struct, passing it by ref is what lets those writes reach the
            // exclusion check and CreateFinding. The using declaration above disposes scopeHelper
            // on every return from here on.
            if (!_triggerEvaluator.IsTriggerSatisfied(ref context, ref trackingContext))
            {
                return;
            }

            // check for exclusions
            if (IsFindingExcluded(ref trackingContext, context.StackTrace))
            {
                return;
            }

            // now do the core product activity - creating a sensor event
            AssessEvent evt = _triggerEventCreator.CreateTriggerEvent(ref context, ref trackingContext);

            // A null event from the creator ends the call without a finding.
            if (evt != null)
            {
                // create the finding
                CreateFinding(trackingContext.PreviousTraces, evt);
            }
        }

        /// <summary>
        /// Returns true on the first matching exclusion. URL and stack exclusions apply to the rule
        /// as a whole. The input-based checks need every complete source to fall into one category,
        /// so mixed sources never match: one query-string source plus one body source fails both
        /// the query-string and body All checks, and the method returns false.
        /// </summary>
        private bool IsFindingExcluded(ref TrackingContext tracking, string[] stackTrace)
        {
            // Null when there is no current request; the same uri is passed to every exclusion
            // lookup below.
            string uri = _requestContext.Current?.Uri;

            // First test the rule by URL
            if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Assess, _rule.Name, uri))
            {
                return true;
            }

            // Test the rule by stack
            if (_exclusionManager.IsCodeExclusion(ExclusionMode.Assess, _rule.Name, stackTrace))
            {
                return true;
            }

            // Test each source type
            if (tracking.PreviousTraces?.Count > 0)
            {
                // With null or empty PreviousTraces this block is skipped, and only the URL and
                // stack tests apply. ToArray walks the lazy iterator once, so the several All
                // passes below do not re-walk the traces.
                var sourceEvents = ExtractSourceNames(tracking.PreviousTraces).ToArray();
                Logging.Log(LoggingLevel.Verbose, () => $"SourceEvents: [ {string.Join(",", sourceEvents.Select(e => string.Format("[{0},{1}]", e.Type, e.Name)).ToArray())} ]");
                
                // no source events, no exclusion 
                if (sourceEvents?.Length == 0)
                {
                    // Needed because All on an empty array is true; without this return, zero
                    // complete sources would satisfy every category check below.
                    return false;
                }

                // Query-string and body exclusions are looked up by rule and uri only, not by
                // source name, so any names pass once all sources are of that type.
                if(_exclusionManager.HasQuerystringExclusions(ExclusionMode.Assess))
                {
                    if(sourceEvents.All(e => e.Type == InputOriginSourceType.QUERY_STRING_PARAMETER || e.Type == InputOriginSourceType.QUERY_STRING_PARAMETER_NO_VALUE_SEPARATOR))
                    {
                        if(_exclusionManager.IsQuerystringExclusion(ExclusionMode.Assess, _rule.Name, uri))
                        {
                            return true;
                        }
                    }
                }

                if(_exclusionManager.HasBodyExclusions(ExclusionMode.Assess))
                {
                    if(sourceEvents.All(e => e.Type == InputOriginSourceType.BODY_PARAMETER))
                    {
                        if(_exclusionManager.IsBodyExclusion(ExclusionMode.Assess, _rule.Name, uri))
                        {
                            return true;
                        }
                    }
                }

                if(_exclusionManager.HasHeaderExclusions(ExclusionMode.Assess))
                {
                    if(sourceEvents.All(e => e.Type == InputOriginSourceType.REQUEST_HEADER_NO_NAME_SEPARATOR || e.Type == InputOriginSourceType.REQUEST_HEADER))
                    {
                        // Header, parameter and cookie exclusions also test each source name, so
                        // every source must be excluded on its own.
                        if(sourceEvents.All(e => _exclusionManager.IsInputExclusion(ExclusionMode.Assess, _rule.Name, uri, ExclusionInputType.Header, e.Name)))
                        {
                            return true;
                        }
                    }                   
                }

                if(_exclusionManager.HasParameterExclusions(ExclusionMode.Assess))
                {
                    // UNKNOWN sources are grouped with framework parameters here. A URL_PARAMETER
                    // source fits no category, so a trace containing one is never excluded by
                    // input.
                    if(sourceEvents.All(e => e.Type == InputOriginSourceType.FRAMEWORK_PARAMETER || e.Type == InputOriginSourceType.UNKNOWN))
                    {
                        if(sourceEvents.All(e => _exclusionManager.IsInputExclusion(ExclusionMode.Assess, _rule.Name, uri, ExclusionInputType.Parameter, e.Name)))
                        {
                            return true;
                        }
                    }
                }

                if(_exclusionManager.HasCookieExclusions(ExclusionMode.Assess))
                {
                    if(sourceEvents.All(e => e.Type == InputOriginSourceType.COOKIE || e.Type == InputOriginSourceType.COOKIE_NO_NAME_VALUE_SEPARATOR))
                    {
                        if(sourceEvents.All(e => _exclusionManager.IsInputExclusion(ExclusionMode.Assess, _rule.Name, uri, ExclusionInputType.Cookie, e.Name)))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Pairs the origin type and name taken from one source event, for exclusion matching.
        /// </summary>
        struct SourceInfo
        {
            public InputOriginSourceType Type;
            public string Name;
        }
        /// <summary>
        /// Lazily yields one SourceInfo per qualifying event across all traces, in trace order.
        /// Incomplete sources are dropped rather than failing the checks.
        /// </summary>
        private static IEnumerable<SourceInfo> ExtractSourceNames(List<AssessTrace> previousTraces)
        {
            foreach (var trace in previousTraces)
            {
                foreach (var evt in trace.Events)
                {
                    if (IsCompleteSource(evt))
                    {
                        yield return new SourceInfo { Type = evt.InputOriginSourceType, Name = evt.InputOriginSourceName };
                    }
                }
            }
        }

        /// <summary>
        /// Named origin types count only with a non-empty name, since the input exclusion lookups
        /// match on it. BODY_JSON_NAME is never counted, and every other type counts whatever its
        /// name. For example, a COOKIE event with an empty name is skipped.
        /// </summary>
        private static bool IsCompleteSource(AssessEvent evt)
        {
            switch (evt.InputOriginSourceType)
            {
                case InputOriginSourceType.COOKIE:
                case InputOriginSourceType.COOKIE_NO_NAME_VALUE_SEPARATOR:
                case InputOriginSourceType.REQUEST_HEADER:
                case InputOriginSourceType.REQUEST_HEADER_NO_NAME_SEPARATOR:
                case InputOriginSourceType.FRAMEWORK_PARAMETER:
                case InputOriginSourceType.UNKNOWN:
                case InputOriginSourceType.URL_PARAMETER:
                    return !string.IsNullOrEmpty(evt.InputOriginSourceName);
                case InputOriginSourceType.BODY_JSON_NAME:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Builds the full trace from the earlier traces plus the trigger event, or from the event
        /// alone when there are none, and attaches its events to a new finding. Stored-XSS data is
        /// applied before plugins run in list order and before the finding is sent, so plugins see
        /// the final rule id and properties.
        /// </summary>
        protected void CreateFinding(List<AssessTrace> previousTraces, AssessEvent traceEvent)
        {
            AssessTrace trace = previousTraces == null ? new AssessTrace(traceEvent) : new AssessTrace(previousTraces, traceEvent);

            // Tag-range logging is opt-in through the agent.logger.log_tag_ranges setting and runs
            // in addition to the plain LogTrace call below.
            if (_config.GetBoolValue("agent.logger.log_tag_ranges"))
            {
                // The method LogTrace logs the same data without tag ranges, LogTraceTagRanges appends tag range data to the log message
                trace.LogTraceTagRanges();
            }

            // The rule name becomes the finding's rule id, which SetStoredXssProperties may
            // change.
            FindingSensors finding = new FindingSensors(_rule.Name, CmdUtil.ServerPath, _sensorState.Application.PhysicalPath);
            finding.Events = trace.Events;
            
            // If any of the events relates to a persistent XSS write, set the finding rule name to stored-xss and include
            // the db information from the source in the finding properties.
            AssessEvent storedXssSourceEvent = finding.Events.FirstOrDefault(e => e.EventType == SensorEventType.SOURCE && e.InputOriginSourceType == InputOriginSourceType.STORED_DATA);
            if (storedXssSourceEvent != null)
            {
                SetStoredXssProperties(finding, storedXssSourceEvent);
            }

            trace.LogTrace();

            Logging.Log(LoggingLevel.Info, 
                () => $"Dataflow Finding '{finding.RuleId}' for {_requestContext.Current?.Uri ?? "unknown"}. Framework: {_requestContext.Current?.Activity?.Framework}");

            for (int i = 0; i < _sensorPlugins.Count; i++)
            {
                _sensorPlugins[i].ProcessFinding(finding);
            }

            // The current request is read again at send time and passed along with the finding.
            _vulnerabilityReporter.SendFinding(_requestContext.Current, finding);
        }

        /// <summary>
        /// Only the rule id reflected-xss is renamed; findings of other rules keep their id but
        /// still receive the six read and write properties. SupplementalData must hold all six
        /// keys: five string values, plus writeDateTimeUtc, a DateTime stored here as epoch time in
        /// string form.
        /// </summary>
        private static void SetStoredXssProperties(FindingSensors finding, AssessEvent storedXssSourceEvent)
        {
            if (storedXssSourceEvent != null)
            {
                if(finding.RuleId == "reflected-xss")
                {
                    finding.RuleId = "stored-xss";
                }
                finding.Properties.Add("readQuery", (string)storedXssSourceEvent.SupplementalData["readQuery"]);
                finding.Properties.Add("readColumn", (string)storedXssSourceEvent.SupplementalData["readColumn"]);
                finding.Properties.Add("readTable", (string)storedXssSourceEvent.SupplementalData["readTable"]);

                finding.Properties.Add("writeQuery", (string)storedXssSourceEvent.SupplementalData["writeQuery"]);
                finding.Properties.Add("writeDateTimeUtc", DateTimeUtil.ConvertToEpochTime((DateTime)storedXssSourceEvent.SupplementalData["writeDateTimeUtc"]).ToString());
                finding.Properties.Add("writeRequestUrl", (string)storedXssSourceEvent.SupplementalData["writeRequestUrl"]);
            }
        }
    }
}
