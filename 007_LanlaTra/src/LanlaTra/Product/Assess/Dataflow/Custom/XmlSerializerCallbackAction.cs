/*
 * Combines two actions for XmlSerializer.Deserialize into one callback: a trigger action for the
 * untrusted-deserialization rule and a KEEP propagator action from source "O" to target "P0". Both
 * are built once in the constructor from the injected services. Each Execute runs the trigger
 * first and the propagator second on the same context passed by reference. The propagator pipeline
 * is assembled here from new lookup, creator, precondition and map-updater objects rather than
 * through ControlActionFactory-style shared instances.
 */
using System;
using DalteNo.Policy.Dataflow;
using LanlaTra.DataFlow;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Product.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Product.Assess.DataFlow.Propagation.TraceMapUpdates;
using LanlaTra.Product.Assess.DataFlow.Propagation.UpdatePreconditions;
using LanlaTra.Product.Assess.DataFlow.Propagation;
using LanlaTra.Product.Assess.DataFlow.TagCommands;
using LanlaTra.Product.Assess.DataFlow.Trigger.Builders;
using LanlaTra.Product.Assess.DataFlow.Trigger;
using LanlaTra.Product.Assess.Reporting;
using System.Xml.Serialization;
using DalteNo.Configurations;
using LanlaTra.Product.Assess.DataFlow.Trigger.PredicateFunctions;

namespace LanlaTra.Product.Assess.DataFlow.Custom
{
    public class XmlSerializerCallbackAction : IDataFlowAction
    {
        private readonly IDataFlowAction _triggerAction;
        private readonly IDataFlowAction _propagatorAction;
        private readonly IStackTraceCache _stackTraceCache;

        public const string CallbackRuleName = "XmlSerializerCallbackAction";

        public XmlSerializerCallbackAction(IThreadDataContainer threadDataContainer, IEventIdProvider eventIdProvider, IVulnerabilityReporter vulnerabilityReporter, IVulnerabilityExclusionManager exclusionManager, IConfiguration config, ISnapshotCreator snapshotCreator, IStackTraceCache stackTraceCache, IVulnerabilityBuilder vulnerabilityBuilder, DefaultTriggerEvaluator triggerEvaluator, ITriggerEventBuilder triggerEventBuilder)
        {
            // Must be assigned before CreateTriggerAction runs, because that method reads
            // _stackTraceCache; swapping these lines would hand null to ComposableTriggerAction.
            _stackTraceCache = stackTraceCache;
            _triggerAction = CreateTriggerAction(threadDataContainer, vulnerabilityReporter, exclusionManager, vulnerabilityBuilder, triggerEvaluator, triggerEventBuilder);
            _propagatorAction = CreatePropagatorAction(config, threadDataContainer, eventIdProvider, snapshotCreator);
        }

        public void Execute(ref DataFlowContext context)
        {
            // The trigger sees the context before the propagator runs, and any change it makes to
            // the ref context is visible to the propagator.
            _triggerAction.Execute(ref context);
            _propagatorAction.Execute(ref context);
        }

        private IDataFlowAction CreateTriggerAction(IThreadDataContainer threadDataContainer, IVulnerabilityReporter vulnerabilityReporter, IVulnerabilityExclusionManager exclusionManager, IVulnerabilityBuilder vulnerabilityBuilder, ITriggerEvaluator triggerEvaluator, ITriggerEventBuilder triggerEventBuilder)
        {
            var triggerRule = new TriggerRule("untrusted-deserialization", new CommonRuleDetails("System.Object System.Xml.Serialization.XmlSerializer.Deserialize(System.Xml.XmlReader,System.String,System.Xml.Serialization.XmlDeserializationEvents)", true, "EnterOnlySensorEventTransform", false, false, null, null, null), new StackDenylist(null), OperationType.None);
            // A single parameter pattern plus a ThisObject pattern, both under the rule name,
            // passing true and EventTag.LimitedChars; the ThisObject pattern also lists
            // EventTag.Sourcing.
            triggerRule.Parameters = new ObjectPattern[]
            {
                TriggerRule.CreateObjectPattern("untrusted-deserialization", 1, true, new EventTag[] { EventTag.LimitedChars })
            };
            triggerRule.ThisObject = TriggerRule.CreateObjectPattern("untrusted-deserialization", 0, true, new EventTag[] { EventTag.LimitedChars, EventTag.Sourcing });

            // The second argument is passed as null, and the stack trace cache comes from the
            // field rather than a parameter.
            return new ComposableTriggerAction(triggerRule, null, triggerEvaluator, triggerEventBuilder, threadDataContainer, vulnerabilityReporter, exclusionManager, _stackTraceCache, vulnerabilityBuilder);
        }

        private IDataFlowAction CreatePropagatorAction(IConfiguration config, IThreadDataContainer threadDataContainer, IEventIdProvider eventIdProvider, ISnapshotCreator snapshotCreator)
        {
            // Unlike the trigger rule, this rule passes false and the
            // "UnscopedEnterOnlySensorEventTransform" string in its CommonRuleDetails, with
            // TagCommand.KEEP from source list "O" to target "P0".
            var rule = new PropagatorRule(new CommonRuleDetails("System.Object System.Xml.Serialization.XmlSerializer.Deserialize(System.Xml.XmlReader,System.String,System.Xml.Serialization.XmlDeserializationEvents)", false, "UnscopedEnterOnlySensorEventTransform", false, false, null, null, null), DataPointer.CreateSourceList("O"), DataPointer.CreateTarget("P0"), TagCommand.KEEP, new StackDenylist(null), OperationType.None);

            var tagCommandFactory = new TagCommandFactory(threadDataContainer);
            // A TagCommandFactory is created just for this call and picks the tag command from the
            // rule.
            ITagCommand tagCommand = tagCommandFactory.Create(rule);

            var traceBuilder = new PropagationTraceBuilder(eventIdProvider, config, snapshotCreator);
            var traceCreator = new NormalTraceCreator(rule, tagCommand, traceBuilder);

            var selectTargetDelegate = RuleActionMapUtil.BuildSelectTargetFunction(rule.Target);

            // The lookup is guarded only by IgnoreNullTargetCondition, with no event-limit
            // composite, and updates always proceed via AlwaysUpdatePrecondition into a
            // SinglePropagatorTraceMapUpdater.
            var propagatorAction = new PropagatorAction(rule,
                selectTargetDelegate,
                new Propagation.LookupPreconditions.IgnoreNullTargetCondition(),
                new NormalTraceLookup(threadDataContainer),
                new Propagation.CreationPreconditions.EventLimitReached(),
                traceCreator,
                new AlwaysUpdatePrecondition(),
                new SinglePropagatorTraceMapUpdater(threadDataContainer),
                threadDataContainer);
            return propagatorAction;
        }

    }
}
