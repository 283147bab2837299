/*
 * Handles XmlSerializer.Deserialize(XmlReader, String, XmlDeserializationEvents) by running two
 * fixed actions on the same context. The constructor builds a trigger action that checks the call
 * against an "untrusted-deserialization" rule. It also builds a propagator action that copies
 * trace data from "O" to "P0" with the KEEP tag command. Execute runs the trigger first and the
 * propagator second, so the trigger sees the context before this call's propagation is written to
 * the trace map. Every collaborator the two actions need comes in through the constructor; the
 * propagator action creates its own lookup, trace creator and map updater rather than sharing
 * them.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Propagation;
using LanlaTra.Product.Assess.DataFlow.Propagation.CreationPreconditions;
using LanlaTra.Product.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Product.Assess.DataFlow.Propagation.LookupPreconditions;
using LanlaTra.Product.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Product.Assess.DataFlow.Propagation.TraceMapUpdates;
using LanlaTra.Product.Assess.DataFlow.Propagation.UpdatePreconditions;
using LanlaTra.Product.Assess.DataFlow.TagCommands;
using LanlaTra.Product.Assess.DataFlow.Trigger;
using LanlaTra.Product.Assess.DataFlow.Trigger.Builders;
using LanlaTra.Product.Assess.Reporting;
using DalteNo.Configurations;
using LanlaTra.Instrumentation.Policy;

namespace LanlaTra.Product.Assess.DataFlow.Custom
{
    public class XmlSerializerCallbackAction : IDataFlowAction
    {
        public const string CallbackRuleName = "XmlSerializerCallbackAction";

        private readonly IDataFlowAction _triggerAction;
        private readonly IDataFlowAction _propagatorAction;
        private readonly IStackTraceCache _stackTraceCache;

        public XmlSerializerCallbackAction(
            IThreadDataContainer threadDataContainer,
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
            // Must be assigned before CreateTriggerAction runs, because that method reads the
            // field; moving it later would hand the trigger action a null cache.
            _stackTraceCache = stackTraceCache;

            // The trigger action.
            _triggerAction = CreateTriggerAction(threadDataContainer, vulnerabilityReporter, exclusionManager, vulnerabilityBuilder, triggerEvaluator,
                triggerEventBuilder);

            // The propagator action.
            _propagatorAction = CreatePropagatorAction(config, threadDataContainer, eventIdProvider, snapshotCreator);
        }

        public void Execute(ref DataFlowContext context)
        {
            // Both actions get the same context by reference, so any change the trigger makes to
            // it is visible to the propagator.
            _triggerAction.Execute(ref context);
            _propagatorAction.Execute(ref context);
        }

        private IDataFlowAction CreateTriggerAction(
            IThreadDataContainer threadDataContainer,
            IVulnerabilityReporter vulnerabilityReporter,
            IVulnerabilityExclusionManager exclusionManager,
            IVulnerabilityBuilder vulnerabilityBuilder,
            ITriggerEvaluator triggerEvaluator,
            ITriggerEventBuilder triggerEventBuilder)
        {
            // The signature string must match the instrumented Deserialize overload exactly, and
            // the propagator rule below repeats it.
            var commonDetails = new CommonRuleDetails("System.Object System.Xml.Serialization.XmlSerializer.Deserialize(System.Xml.XmlReader,System.String,System.Xml.Serialization.XmlDeserializationEvents)",
                true, "EnterOnlySensorEventTransform");

            // The rule has one pattern for the instance and one for parameter index 1, each with
            // its own tag array; the instance pattern lists Sourcing in addition to LimitedChars.
            var rule = new TriggerRule(
                "untrusted-deserialization",
                commonDetails,
                new StackDenylist(null),
                OperationType.None)
            {
                ThisObject = TriggerRule.CreateObjectPattern(
                    "untrusted-deserialization",
                    0,
                    true,
                    new[] { EventTag.LimitedChars, EventTag.Sourcing }),
                Parameters = new []
                {
                    TriggerRule.CreateObjectPattern(
                        "untrusted-deserialization",
                        1,
                        true,
                        new [] {EventTag.LimitedChars})
                }
            };

            // The stack trace cache is read from the field, not passed in as a parameter like the
            // other collaborators.
            return new ComposableTriggerAction(
                rule,
                null,
                triggerEvaluator,
                triggerEventBuilder,
                threadDataContainer,
                vulnerabilityReporter,
                exclusionManager,
                _stackTraceCache,
                vulnerabilityBuilder);
        }

        private IDataFlowAction CreatePropagatorAction(
            IConfiguration config,
            IThreadDataContainer threadDataContainer,
            IEventIdProvider eventIdProvider,
            ISnapshotCreator snapshotCreator)
        {
            // Source "O" and target "P0" are the pointer strings given to DataPointer; the rule is
            // passed to TagCommandFactory, which builds the tag command from it.
            var rule = new PropagatorRule(
                new CommonRuleDetails(
                    "System.Object System.Xml.Serialization.XmlSerializer.Deserialize(System.Xml.XmlReader,System.String,System.Xml.Serialization.XmlDeserializationEvents)",
                    false, "UnscopedEnterOnlySensorEventTransform"),
                DataPointer.CreateSourceList("O"),
                DataPointer.CreateTarget("P0"),
                TagCommand.KEEP,
                new StackDenylist(null),
                OperationType.None);

            var factory = new TagCommandFactory(threadDataContainer);
            var tagCommand = factory.Create(rule);

            // Only a null-target check runs before the lookup, with no event-limit lookup
            // condition, and the always-update precondition lets every found trace be written
            // through the single-propagator map updater.
            return new PropagatorAction(
                rule,
                RuleActionMapUtil.BuildSelectTargetFunction(rule.Target),
                new IgnoreNullTargetCondition(),
                new NormalTraceLookup(threadDataContainer),
                new EventLimitReached(),
                new NormalTraceCreator(rule, tagCommand, new PropagationTraceBuilder(eventIdProvider, config, snapshotCreator)),
                new AlwaysUpdatePrecondition(),
                new SinglePropagatorTraceMapUpdater(threadDataContainer),
                threadDataContainer);
        }
    }
}
