/*
 * Maps policy rules to ASP.NET-specific data-flow actions by testing each rule against a short
 * chain of special cases. An "xxe" trigger rule whose signature exposes an XmlReaderSettings
 * becomes a composable trigger action driven by an XXE evaluator. A task-transform propagator rule
 * becomes a task propagator action when wrapped tasks are disabled. A callback method rule with a
 * known name is served by one of the injected factories, and any rule matching none of these
 * yields null. All collaborators are injected once through the constructor and only read
 * afterwards.
 */
using System;
using DalteNo.Configurations;
using LanlaTra.AspNet.Assess.DataFlow.Custom;
using LanlaTra.AspNet.Assess.DataFlow.Trigger;
using LanlaTra.AspNet.Assess.DataFlow.Trigger.UnvalidatedRedirect;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Http;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.DataFlow.Propagation;
using LanlaTra.Product.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using LanlaTra.Product.Assess.DataFlow.Trigger;
using LanlaTra.Product.Assess.DataFlow.Trigger.Builders;
using LanlaTra.Product.Assess.DataFlow.Trigger.Xxe;
using LanlaTra.Product.Assess.DataFlow.Trigger.Xxe.DtdAllowedDetectors;
using LanlaTra.Product.Assess.Reporting;
using System.Web;
using LanlaTra.Product.Assess.DataFlow.Trigger.UntrustedDeserialization;

namespace LanlaTra.AspNet.Assess.DataFlow
{
    /// <summary>
    /// The four Func fields are invoked once per matching callback rule, so whether they return new
    /// or shared actions is decided by whoever supplied them.
    /// </summary>
    public class Clr4DataFlowActionCreator : IDataFlowActionCreator
    {
        #region DEPENDENCIES

        private readonly IAssessContext _assessContext;
        private readonly IRequestContext _requestContext;
        private readonly IVulnerabilityReporter _vulnerabilityReporter;
        private readonly IVulnerabilityExclusionManager _exclusionManager;
        private readonly IConfiguration _config;
        private readonly PropagatorActionFactory _propagatorActionFactory;
        private readonly ISnapshotCreator _snapshotCreator;
        private readonly IStackTraceCache _stackTraceCache;
        private readonly IVulnerabilityBuilder _vulnerabilityBuilder;
        private readonly DefaultTriggerEvaluator _triggerEvaluator;
        private readonly ITriggerEventBuilder _triggerEventBuilder;
        private readonly IXmlReaderSettingsDtdEvaluator _xmlReaderSettingsDtdEvaluator;
        private readonly Func<AspNetSetHeaderCallbackAction> _aspNetSetHeaderCallbackActionFactory;
        private readonly Func<AspNetAddHeaderCallbackAction> _aspNetAddHeaderCallbackActionFactory;
        private readonly Func<AspNetAppendHeaderCallbackAction> _aspNetAppendHeaderCallbackActionFactory;
        private readonly Func<AspNetSetLocationCallbackAction> _aspNetSetLocationCallbackActionFactory;

        #endregion

        /// <summary>
        /// Stores each dependency unchanged; no argument is checked for null here, so a missing
        /// dependency only surfaces when the branch that uses it runs.
        /// </summary>
        public Clr4DataFlowActionCreator(
            IAssessContext assessContext,
            IRequestContext requestContext,
            IVulnerabilityReporter vulnerabilityReporter,
            IVulnerabilityExclusionManager exclusionManager,
            IConfiguration config,
            ISnapshotCreator snapshotCreator,
            IStackTraceCache stackTraceCache,
            PropagatorActionFactory propagatorActionFactory,
            IVulnerabilityBuilder vulnerabilityBuilder,
            DefaultTriggerEvaluator triggerEvaluator,
            ITriggerEventBuilder triggerEventBuilder,
            IXmlReaderSettingsDtdEvaluator xmlReaderSettingsDtdEvaluator,
            Func<AspNetSetHeaderCallbackAction> aspNetSetHeaderCallbackActionFactory,
            Func<AspNetAddHeaderCallbackAction> aspNetAddHeaderCallbackActionFactory,
            Func<AspNetAppendHeaderCallbackAction> aspNetAppendHeaderCallbackActionFactory,
            Func<AspNetSetLocationCallbackAction> aspNetSetLocationCallbackActionFactory)
        {
            _assessContext = assessContext;
            _requestContext = requestContext;
            _vulnerabilityReporter = vulnerabilityReporter;
            _exclusionManager = exclusionManager;
            _config = config;
            _snapshotCreator = snapshotCreator;
            _stackTraceCache = stackTraceCache;
            _propagatorActionFactory = propagatorActionFactory;
            _vulnerabilityBuilder = vulnerabilityBuilder;
            _triggerEvaluator = triggerEvaluator;
            _triggerEventBuilder = triggerEventBuilder;
            _xmlReaderSettingsDtdEvaluator = xmlReaderSettingsDtdEvaluator;
            _aspNetSetHeaderCallbackActionFactory = aspNetSetHeaderCallbackActionFactory;
            _aspNetAddHeaderCallbackActionFactory = aspNetAddHeaderCallbackActionFactory;
            _aspNetAppendHeaderCallbackActionFactory = aspNetAppendHeaderCallbackActionFactory;
            _aspNetSetLocationCallbackActionFactory = aspNetSetLocationCallbackActionFactory;
        }

        /// <summary>
        /// Returns the action for a rule, or null when no special case applies. The trigger or
        /// propagator branch runs first and the callback switch second, so a trigger or propagator
        /// rule that fails its inner test still reaches the callback check before falling to null.
        /// </summary>
        public IDataFlowAction MakeActionFromRule(Rule rule)
        {
            var triggerRule = rule as TriggerRule;
            if (triggerRule != null)
            {
                // Rule names are compared case-sensitively; only the exact name "xxe" takes this
                // path.
                if (triggerRule.Name == "xxe")
                {
                    var detector = GetDtdDetectorForRule(triggerRule, _xmlReaderSettingsDtdEvaluator);
                    // A null detector means the signature has no XmlReaderSettings to inspect, so
                    // no XXE action is built and control falls through to the later checks.
                    if (detector != null)
                    {
                        // The evaluator gets a factory rather than a ready action: each invocation
                        // builds a propagator that reuses the trigger rule's common details and
                        // carries tags from parameter 0 to the return value with TagCommand.KEEP,
                        // a denylist built from null and no operation type.
                        ITriggerEvaluator evaluator = new XxeTriggerEvaluator(triggerRule, detector,
                            () => _propagatorActionFactory.Create(new PropagatorRule(
                                triggerRule.GetCommonRuleDetails(),
                                new DataPointer[] { new DataPointer("source", DataPointerType.Parameter, 0) },
                                new DataPointer("target", DataPointerType.Return),
                                TagCommand.KEEP,
                                new StackDenylist(null),
                                OperationType.None)), _triggerEvaluator);

                        // The trigger rule, the XXE evaluator and the reporting collaborators are
                        // bundled into the returned action; the second argument is passed as null.
                        return new ComposableTriggerAction(triggerRule, null, evaluator, _triggerEventBuilder,
                            _requestContext,
                            _vulnerabilityReporter, _exclusionManager, _stackTraceCache, _vulnerabilityBuilder);
                    }
                }
            }
            else
            {
                var propagatorRule = rule as PropagatorRule;
                if (propagatorRule != null)
                {
                    // Only the exact transform name "TaskSensorEventTransform" is handled here.
                    if (propagatorRule.Transform == "TaskSensorEventTransform")
                    {
                        // When agent.dotnet.enable_wrapped_tasks is true this branch is skipped
                        // and the rule ends at null unless it is also a callback rule; when false
                        // a task propagator action is built.
                        if (!_config.GetBoolValue("agent.dotnet.enable_wrapped_tasks"))
                        {
                            // A new trace builder is created for each such rule rather than
                            // shared.
                            var propagationTraceBuilder = new PropagationTraceBuilder(_assessContext, _config, _snapshotCreator);
                            return PropagatorTaskAction.CreatePropagatorTaskAction(propagatorRule, _assessContext, propagationTraceBuilder,
                                _config);
                        }
                    }
                }
            }


            // Reached by every rule not returned above, including trigger and propagator rules
            // that missed their inner tests.
            if (rule is CallbackMethodRule)
            {
                // Each known name maps to its own factory; an unknown callback name falls out of
                // the switch to null.
                switch (rule.Name)
                {
                    case "AspNetSetHeaderCallbackAction":
                        return _aspNetSetHeaderCallbackActionFactory();
                    case "AspNetAddHeaderCallbackAction":
                        return _aspNetAddHeaderCallbackActionFactory();
                    case "AspNetAppendHeaderCallbackAction":
                        return _aspNetAppendHeaderCallbackActionFactory();
                    case "AspNetSetLocationCallbackAction":
                        return _aspNetSetLocationCallbackActionFactory();
                }
            }

            return null;
        }

        /// <summary>
        /// Locates where the XmlReaderSettings sits in the hooked signature: the instance itself
        /// when the hooked class is XmlReaderSettings, otherwise the first parameter typed as it.
        /// </summary>
        private static IDtdAllowedDetector GetDtdDetectorForRule(TriggerRule rule,
            IXmlReaderSettingsDtdEvaluator xmlReaderSettingsDtdEvaluator)
        {
            var isTargetXmlReaderSetting = rule.SigInfo.ClassType == "System.Xml.XmlReaderSettings";

            if (isTargetXmlReaderSetting)
            {
                return new XmlReaderSettingDtdDetector(new DataPointer("dtd", DataPointerType.ThisObject),
                    xmlReaderSettingsDtdEvaluator);
            }

            var xmlReaderParams = rule.SigInfo.ParameterTypes;
            if (xmlReaderParams != null)
            {
                // Only the first matching parameter is used. For parameter types
                // [System.IO.Stream, System.Xml.XmlReaderSettings] the loop stops at i = 1 and
                // points the detector at parameter 1.
                for (var i = 0; i < rule.SigInfo.ParameterTypes.Length; i++)
                {
                    if (rule.SigInfo.ParameterTypes[i] == "System.Xml.XmlReaderSettings")
                    {
                        return new XmlReaderSettingDtdDetector(new DataPointer("dtd", DataPointerType.Parameter, i),
                            xmlReaderSettingsDtdEvaluator);
                    }
                }
            }


            // No instance or parameter of that type was found, so the caller builds no XXE action.
            return null;
        }
    }
}
