/*
 * Maps instrumentation policy rules to the dataflow actions that run when instrumented methods are
 * hit, and returns null for any rule it does not handle. A trigger rule named "xxe" gets an XXE
 * evaluator only when the rule's signature involves XmlReaderSettings, and that evaluator is
 * wrapped in a ComposableTriggerAction together with the reporting and exclusion services. A
 * propagator rule with the task transform yields a task propagation action only when the
 * wrapped-tasks setting is on. Callback method rules are matched by name to injected factories for
 * the ASP.NET header and location callback actions.
 */
using System;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.Dataflow.Propagation;
using LanlaTra.Product.Assess.Dataflow.Propagation.Creators;
using LanlaTra.Product.Assess.Dataflow.Trigger;
using LanlaTra.Product.Assess.Dataflow.Trigger.Builders;
using LanlaTra.Product.Assess.Dataflow.Trigger.Xxe;
using LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors;
using LanlaTra.Product.Assess.Reporting;
using LanlaTra.AspNet.Product.Assess.Dataflow.Custom;
using DalteNo.Configurations;
using Rule = LanlaTra.Instrumentation.Policy.Rule;

namespace LanlaTra.AspNet.Product.Assess.Dataflow
{
    public class Clr4DataflowActionCreator : IDataflowActionCreator
    {
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IEventIdProvider _eventIdProvider;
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
        /// <summary>
        /// These four factories are invoked at rule time, so each matching callback rule gets
        /// whatever instance its factory returns; this class never builds those actions itself.
        /// </summary>
        private readonly Func<AspNetSetHeaderCallbackAction> _aspNetSetHeaderCallbackActionFactory;
        private readonly Func<AspNetAddHeaderCallbackAction> _aspNetAddHeaderCallbackActionFactory;
        private readonly Func<AspNetAppendHeaderCallbackAction> _aspNetAppendHeaderCallbackActionFactory;
        private readonly Func<AspNetSetLocationCallbackAction> _aspNetSetLocationCallbackActionFactory;

        public Clr4DataflowActionCreator(IThreadDataContainer threadDataContainer,
            IEventIdProvider eventIdProvider,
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
            _threadDataContainer = threadDataContainer;
            _eventIdProvider = eventIdProvider;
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
        /// The trigger and propagator branches fall through when they do not return, so a rule
        /// reaching the end of either still gets the callback check before the final null. Callers
        /// must handle the null returned for unrecognised rules.
        /// </summary>
        public IDataflowAction MakeActionFromRule(Rule rule)
        {
            if (rule is TriggerRule triggerRule)
            {
                // Only "xxe" is handled here; the match is exact and case-sensitive, and every
                // other trigger name produces no action.
                switch (triggerRule.Name)
                {
                    case "xxe"   :
                        // A null detector means the signature has no XmlReaderSettings to inspect,
                        // so no XXE action is built and the method ends with null.
                        IDtdAllowedDetector dtdDetector = GetDtdDetectorForRule(triggerRule, _xmlReaderSettingsDtdEvaluator);
                        if(dtdDetector != null)
                        {
                            // The lambda is deferred: the propagator rule and its action are only
                            // created when the evaluator invokes it, not when this trigger action
                            // is built.
                            ITriggerEvaluator evaluator = new XxeTriggerEvaluator(triggerRule,
                                                                                  dtdDetector,
                                                                                  () =>
                                                                                  {
                                                                                      // The synthetic rule copies taint from parameter 0
                                                                                      // ("source") to the return value ("target"), keeping
                                                                                      // existing tags, with a StackDenylist built from
                                                                                      // null and no operation type.
                                                                                      PropagatorRule propRule = new PropagatorRule(triggerRule.GetCommonRuleDetails(),
                                                                                                                                   new DataPointer[] { new DataPointer("source", DataPointerType.Parameter, 0) },
                                                                                                                                   new DataPointer("target", DataPointerType.Return),
                                                                                                                                   TagCommand.KEEP,
                                                                                                                                   new StackDenylist(null),
                                                                                                                                   OperationType.None);
                                                                                      return _propagatorActionFactory.Create(propRule);
                                                                                  },
                                                                                  _triggerEvaluator);
                            return new ComposableTriggerAction(triggerRule,
                                                               null,
                                                               evaluator,
                                                               _triggerEventBuilder,
                                                               _threadDataContainer,
                                                               _vulnerabilityReporter,
                                                               _exclusionManager,
                                                               _stackTraceCache,
                                                               _vulnerabilityBuilder);
                        }
                        break;
                    default      :
                        break;
                }
            }
            else if (rule is PropagatorRule propagatorRule)
            {
                // Ordinal, case-sensitive comparison; propagator rules with any other transform
                // get no action here.
                if (propagatorRule.Transform == "TaskSensorEventTransform")
                {
                    // Only an explicit true enables task wrapping; false or any other result skips
                    // the action and the method returns null.
                    if (_config.GetBoolValue("agent.dotnet.enable_wrapped_tasks") == true)
                    {
                        // A new trace builder is created for each task rule rather than shared
                        // between them.
                        var creator = new PropagationTraceBuilder(_eventIdProvider, _config, _snapshotCreator);
                        return PropagatorTaskAction.CreatePropagatorTaskAction(propagatorRule, _threadDataContainer, creator, _config);
                    }
                }
            }

            if (rule is CallbackMethodRule)
            {
                // Rule names are matched against the callback class names via nameof, so renaming
                // one of those classes changes the rule name it responds to.
                switch (rule.Name)
                {
                    case nameof(AspNetSetHeaderCallbackAction):
                        return _aspNetSetHeaderCallbackActionFactory();
                    case nameof(AspNetAddHeaderCallbackAction):
                        return _aspNetAddHeaderCallbackActionFactory();
                    case nameof(AspNetAppendHeaderCallbackAction):
                        return _aspNetAppendHeaderCallbackActionFactory();
                    case nameof(AspNetSetLocationCallbackAction):
                        return _aspNetSetLocationCallbackActionFactory();
                }
            }

            return null;
        }

        /// <summary>
        /// Looks first at the declaring class and then at the parameters, returning a detector that
        /// points at wherever the XmlReaderSettings instance lives, or null when SigInfo is absent
        /// or nothing matches.
        /// </summary>
        private static IDtdAllowedDetector GetDtdDetectorForRule(TriggerRule rule, IXmlReaderSettingsDtdEvaluator xmlReaderSettingsDtdEvaluator)
        {
            // True when the instrumented method belongs to XmlReaderSettings itself, in which case
            // the settings object is the instance the method is called on.
            bool hasReturn = rule.SigInfo?.ClassType == typeof(System.Xml.XmlReaderSettings).FullName;
            if (hasReturn)
            {
                return new XmlReaderSettingDtdDetector(new DataPointer("dtd", DataPointerType.ThisObject), xmlReaderSettingsDtdEvaluator);
            }

            if (rule.SigInfo?.ParameterTypes != null)
            {
                // The first matching parameter wins: for parameter types ["System.String",
                // "System.Xml.XmlReaderSettings"] the loop stops at i = 1 and the detector reads
                // parameter 1.
                for (int i = 0; i < rule.SigInfo.ParameterTypes.Length; i++)
                {
                    if (rule.SigInfo.ParameterTypes[i] == typeof(System.Xml.XmlReaderSettings).FullName)
                    {
                        return new XmlReaderSettingDtdDetector(new DataPointer("dtd", DataPointerType.Parameter, i), xmlReaderSettingsDtdEvaluator);
                    }
                }
            }

            return null;
        }
    }
}
