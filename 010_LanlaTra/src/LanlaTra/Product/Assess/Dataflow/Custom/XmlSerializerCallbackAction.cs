/*
 * Combines two prebuilt actions for the XmlSerializer.Deserialize overload that takes a reader, a
 * string and deserialization events. The constructor builds a trigger action for the
 * untrusted-deserialization rule and a propagator action with a KEEP command, each with its own
 * transform name. Execute runs the trigger action first and the propagator action second on the
 * same context. The trigger rule requires tracked data with given tags on both the instance
 * pattern and parameter 1, and it reports through the injected reporter, exclusion manager and
 * builders. The propagator builds its whole PropagatorAction pipeline from new parts instead of
 * using a factory.
 */
using DalteNo.Configurations;
using DalteNo.Policy.Dataflow;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Propagation;
using LanlaTra.Product.Assess.Dataflow.Propagation.CreationPreconditions;
using LanlaTra.Product.Assess.Dataflow.Propagation.Creators;
using LanlaTra.Product.Assess.Dataflow.Propagation.LookupPreconditions;
using LanlaTra.Product.Assess.Dataflow.Propagation.Lookups;
using LanlaTra.Product.Assess.Dataflow.Propagation.TraceMapUpdates;
using LanlaTra.Product.Assess.Dataflow.Propagation.UpdatePreconditions;
using LanlaTra.Product.Assess.Dataflow.Trigger;
using LanlaTra.Product.Assess.Dataflow.Trigger.Builders;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Product.Assess.Reporting;
using System;
using ObjectPattern = LanlaTra.Instrumentation.Policy.Dataflow.ObjectPattern;
using OperationType = LanlaTra.Instrumentation.Policy.Dataflow.OperationType;
using TagCommand = LanlaTra.Instrumentation.Policy.Dataflow.TagCommand;
using TriggerRule = LanlaTra.Instrumentation.Policy.Dataflow.TriggerRule;
using PropagatorRule = LanlaTra.Instrumentation.Policy.Dataflow.PropagatorRule;

namespace LanlaTra.Product.Assess.Dataflow.Custom
{
    /// <summary>
    /// The <see cref="XmlSerializerCallbackAction"/> evaluates trigger and propagation rules for the
    /// Deserialization callback associated with the <see cref="System.Xml.Serialization.XmlSerializer.Deserialize(System.Xml.XmlReader, string, System.Xml.Serialization.XmlDeserializationEvents)"/> method.
    /// </summary>
    public class XmlSerializerCallbackAction : IDataflowAction
    {

        /// <summary>
        /// Both actions are built once in the constructor and reused for every call.
        /// </summary>
        private readonly IDataflowAction _triggerAction;
        private readonly IDataflowAction _propagatorAction;
        private readonly IStackTraceCache _stackTraceCache;

        public const string CallbackRuleName = "XmlSerializerCallbackAction";

        public XmlSerializerCallbackAction(IThreadDataContainer threadDataContainer,
                                           IEventIdProvider eventIdProvider,
                                           IVulnerabilityReporter vulnerabilityReporter,
                                           IVulnerabilityExclusionManager exclusionManager,
                                           IConfiguration config,
                                           ISnapshotCreator snapshotCreator,
                                           IStackTraceCache stackTraceCache,
                                           IVulnerabilityBuilder vulnerabilityBuilder,
                                           DefaultTriggerEvaluator triggerEvaluator,
                                           ITriggerEventBuilder triggerEventBuilder)
        {
            // Must be assigned before CreateTriggerAction runs, because that method reads this
            // field instead of taking the cache as a parameter; swapping these lines would hand
            // the trigger action a null cache.
            _stackTraceCache = stackTraceCache;
            _triggerAction = CreateTriggerAction(threadDataContainer, vulnerabilityReporter, exclusionManager, vulnerabilityBuilder, triggerEvaluator, triggerEventBuilder);
            _propagatorAction = CreatePropagatorAction(config, threadDataContainer, eventIdProvider, snapshotCreator);
        }

        /// <inheritdoc />
        public void Execute(ref DataflowContext context)
        {
            // The context is passed by reference to both actions, so any change the trigger action
            // makes to it is what the propagator action sees; the trigger is evaluated before this
            // call's propagation.
            _triggerAction.Execute(ref context);
            _propagatorAction.Execute(ref context);
        }

        private IDataflowAction CreateTriggerAction(IThreadDataContainer threadDataContainer,
                                                    IVulnerabilityReporter vulnerabilityReporter,
                                                    IVulnerabilityExclusionManager exclusionManager,
                                                    IVulnerabilityBuilder vulnerabilityBuilder,
                                                    ITriggerEvaluator triggerEvaluator,
                                                    ITriggerEventBuilder triggerEventBuilder)
        {
            // The trigger uses the enter-only transform name, while the propagator below uses the
            // unscoped variant; both rules name the same method signature.
            var details = new CommonRuleDetails("System.Object System.Xml.Serialization.XmlSerializer.Deserialize(System.Xml.XmlReader,System.String,System.Xml.Serialization.XmlDeserializationEvents)",
                                                transform: "EnterOnlySensorEventTransform");

            var rule = new TriggerRule("untrusted-deserialization",
                                       details,
                                       new StackDenylist(null),
                                       OperationType.None);

            // Parameter 1 must be tracked and carry LimitedChars, and neither pattern has
            // disallowed tags.
            rule.Parameters = new ObjectPattern[]
            {
                TriggerRule.CreateObjectPattern("untrusted-deserialization",
                                                parameterIndex: 1,
                                                requiresTracked: true,
                                                requiredTags: new EventTag[] { EventTag.LimitedChars },
                                                disallowedTags: null)
            };
            // The instance pattern, created with parameterIndex 0, must be tracked and carry both
            // LimitedChars and Sourcing.
            rule.ThisObject = TriggerRule.CreateObjectPattern("untrusted-deserialization",
                                                              parameterIndex: 0,
                                                              requiresTracked: true,
                                                              requiredTags: new EventTag[] { EventTag.LimitedChars, EventTag.Sourcing },
                                                              disallowedTags: null);

            // No before-trigger condition: every call reaches the evaluator.
            return new ComposableTriggerAction(rule,
                null,
                triggerEvaluator,
                triggerEventBuilder,
                threadDataContainer,
                vulnerabilityReporter,
                exclusionManager,
                _stackTraceCache,
                vulnerabilityBuilder);
        }
        /// <summary>
        /// Assembles the propagator pipeline directly from a TagCommandFactory command, a
        /// null-target filter, a normal lookup, a new event-limit handler, a normal trace creator,
        /// an always-update precondition and a single-propagator map updater. None of these parts
        /// is shared with other actions.
        /// </summary>
        private IDataflowAction CreatePropagatorAction(IConfiguration config,IThreadDataContainer threadDataContainer,IEventIdProvider eventIdProvider,ISnapshotCreator snapshotCreator)
        {
            var details = new CommonRuleDetails("System.Object System.Xml.Serialization.XmlSerializer.Deserialize(System.Xml.XmlReader,System.String,System.Xml.Serialization.XmlDeserializationEvents)",
                                                transform: "UnscopedEnterOnlySensorEventTransform");

            // The sources and target come from the short specifiers passed to DataPointer's
            // helpers, and rule.Target then drives the target selector below.
            var rule = new PropagatorRule(details,
                                          sources: DataPointer.CreateSourceList("O"),
                                          target: DataPointer.CreateTarget("P0"),
                                          command: TagCommand.KEEP,
                                          new StackDenylist(null),
                                          OperationType.None);

            var commandFactory = new TagCommandFactory(threadDataContainer);
            var command = commandFactory.Create(rule);

            var selectTargetFunction = RuleActionMapUtil.BuildSelectTargetFunction(rule.Target);
            // Only a null target is skipped here; unlike the composites in ControlActionFactory,
            // this pipeline has no event-limit lookup condition.
            var beforeTraceLookupCondition = new IgnoreNullTargetCondition();
            var normalTraceLookup = new NormalTraceLookup(threadDataContainer);
            var eventLimitReached = new EventLimitReached();
            // A new PropagationTraceBuilder is built for this action from the event-id provider,
            // configuration and snapshot creator.
            var traceCreator = new NormalTraceCreator(rule,
                                                      command,
                                                      new PropagationTraceBuilder(eventIdProvider, config, snapshotCreator));

            // The always-update precondition takes the place of a stack-denylist check for this
            // rule.
            var traceUpdatePrecondition = new AlwaysUpdatePrecondition();
            // The trace is written through a single-propagator updater rather than the sanitizer
            // updater that the control actions use.
            var traceMapUpdater = new SinglePropagatorTraceMapUpdater(threadDataContainer);

            return new PropagatorAction(rule,
                                        selectTargetFunction,
                                        beforeTraceLookupCondition,
                                        normalTraceLookup,
                                        eventLimitReached,
                                        traceCreator,
                                        traceUpdatePrecondition,
                                        traceMapUpdater,
                                        threadDataContainer);
        }

    }
}
