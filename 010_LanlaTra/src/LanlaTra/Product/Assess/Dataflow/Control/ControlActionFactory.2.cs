/*
 * Turns each control rule into a data-flow action that marks data as validated or sanitized.
 * Create picks a target selector, an update precondition and a pre-lookup condition for the rule,
 * then branches on the rule name into a validator or a sanitizer. Both branches build a
 * PropagatorAction that shares this factory's trace lookup, event-limit handler and thread data
 * container. Sanitizers pair a sanitizer tag command and NormalTraceCreator with the sanitizer
 * trace map updater. Validators pair a validator tag command and ValidatorTraceCreator with a map
 * updater that does nothing. The two composite lookup conditions are built once and reused by
 * every action whose rule needs them.
 */
using System.Collections.Generic;
using DalteNo.Policy.Dataflow;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.DataFlow;
using ControlRule = LanlaTra.Instrumentation.Policy.DataFlow.ControlRule;
using LanlaTra.Product.Assess.DataFlow.Propagation;
using LanlaTra.Product.Assess.DataFlow.Propagation.CreationPreconditions;
using LanlaTra.Product.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Product.Assess.DataFlow.Propagation.LookupPreconditions;
using LanlaTra.Product.Assess.DataFlow.Propagation.TraceMapUpdates;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Product.Assess.DataFlow.Propagation.UpdatePreconditions;
using LanlaTra.Product.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Product.Assess.DataFlow.TagCommands;
using LanlaTra.Utilities;

namespace LanlaTra.Product.Assess.DataFlow.Control
{
    public class ControlActionFactory
    {
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly ILoggingExtensions _loggingExtensions;
        private readonly IPropagationTraceBuilder _traceBuilder;
        private readonly NormalTraceLookup _normalTraceLookup;
        private readonly SanitizerTraceMapUpdater _sanitizerTraceMapUpdater;

        /// <summary>
        /// Static and stateless as used here, so one instance serves every factory and every action
        /// it creates.
        /// </summary>
        private static readonly EventLimitReached EventLimitReached = new EventLimitReached();
        private static readonly DoNothingMapUpdater DoNothingMapUpdater = new DoNothingMapUpdater();
        private static readonly AlwaysUpdatePrecondition AlwaysUpdateCondition = new AlwaysUpdatePrecondition();
        /// <summary>
        /// Built once in the constructor and handed to many actions, so they must not be changed
        /// after construction; CreateValidator wraps them in a new composite instead.
        /// </summary>
        private readonly CompositeBeforeTraceLookupCondition _ignoreNullOrEmptyComposite;
        private readonly CompositeBeforeTraceLookupCondition _ignoreNullComposite;

        public ControlActionFactory(IThreadDataContainer threadDataContainer, ILoggingExtensions loggingExtensions,
            IPropagationTraceBuilder traceBuilder,
            PropagationEventLimitLookupCondition propagationEventLimitLookupCondition)
        {
            _threadDataContainer = threadDataContainer;
            _loggingExtensions = loggingExtensions;
            _traceBuilder = traceBuilder;
            // One lookup and one sanitizer updater per factory, shared by all the actions it
            // creates.
            _normalTraceLookup = new NormalTraceLookup(threadDataContainer);
            _sanitizerTraceMapUpdater = new SanitizerTraceMapUpdater(threadDataContainer);
            
            // Used for rules whose target is System.String, so both null and empty targets skip
            // the trace lookup; the event-limit condition is part of each composite.
            _ignoreNullOrEmptyComposite = new CompositeBeforeTraceLookupCondition(new List<IBeforeTraceLookupCondition>
                {
                    new IgnoreNullOrEmptyTargetCondition(),
                    propagationEventLimitLookupCondition
                }
            );
            // Used for every other target type, where only null is skipped.
            _ignoreNullComposite = new CompositeBeforeTraceLookupCondition(new List<IBeforeTraceLookupCondition>
                {
                    new IgnoreNullTargetCondition(),
                    propagationEventLimitLookupCondition
                }
            );
        }

        /// <summary>
        /// Example: a rule whose name contains "validators" becomes a validator action; any other
        /// name, such as one for an encoder, becomes a sanitizer.
        /// </summary>
        public IDataFlowAction Create(ControlRule controlRule)
        {
            var selectTargetFunction = RuleActionMapUtil.BuildSelectTargetFunction(controlRule.Target);
            var traceUpdatePrecondition = CreateTraceUpdatePrecondition(controlRule);
            var beforeLookupCondition = CreateBeforeTraceLookupCondition(controlRule);

            // String.Contains is ordinal and case-sensitive, so "Validators" with a capital letter
            // takes the sanitizer branch.
            return (controlRule.Name.Contains("validators")) ?
                CreateValidator(controlRule, selectTargetFunction, beforeLookupCondition, traceUpdatePrecondition)
                : 
                CreateSanitizer(controlRule, selectTargetFunction, beforeLookupCondition, traceUpdatePrecondition);
        }

        /// <summary>
        /// A rule with an empty stack deny list gets the shared always-update precondition; any
        /// listed entry gives the rule its own StackDenyListPrecondition.
        /// </summary>
        private ITraceUpdatePrecondition CreateTraceUpdatePrecondition(DataFlowRule rule) 
            => (rule.StackDenyList.Length == 0) ? AlwaysUpdateCondition : new StackDenyListPrecondition(rule);

        /// <summary>
        /// The type check is on the rule's declared target, not on the runtime value.
        /// </summary>
        private IBeforeTraceLookupCondition CreateBeforeTraceLookupCondition(ControlRule controlRule) 
            => controlRule.IsTargetOfType("System.String") ? _ignoreNullOrEmptyComposite : _ignoreNullComposite;

        private IDataFlowAction CreateSanitizer(
            ControlRule controlRule, 
            SelectTargetDelegate selectTargetFunction,
            IBeforeTraceLookupCondition beforeLookupCondition, 
            ITraceUpdatePrecondition traceUpdatePrecondition)
        {
            var sanitizerTagCommand = new SanitizerTagCommand(controlRule.Sources, controlRule.Target, controlRule.Tags);

            return new PropagatorAction(
                controlRule,
                selectTargetFunction,
                beforeLookupCondition,
                 _normalTraceLookup,
                EventLimitReached,
                 new NormalTraceCreator(controlRule, 
                    sanitizerTagCommand,
                    _traceBuilder),
                traceUpdatePrecondition,
                _sanitizerTraceMapUpdater,
                _threadDataContainer);
        }

        private IDataFlowAction CreateValidator(
            ControlRule controlRule,
            SelectTargetDelegate selectTargetFunction,
            IBeforeTraceLookupCondition beforeLookupCondition,
            ITraceUpdatePrecondition traceUpdatePrecondition)
        {
            // Boolean.Parse is left out of the cancel-on-false wrapping, so a false result from it
            // still reaches the trace lookup.
            if (controlRule.MethodSignature != "System.Boolean System.Boolean.Parse(System.String)")
            {
                // Add an extra condition to ignore traces when returning false on boolean methods.
                if (controlRule.SigInfo.ReturnType == "System.Boolean")
                {
                    // Builds a new composite around the shared condition rather than adding to it,
                    // so sanitizers and other validators are not affected. Example: a validator
                    // returning System.Boolean ends up with null-check, event-limit check and
                    // CancelOnFalseBoolReturn, in that order.
                    beforeLookupCondition = new CompositeBeforeTraceLookupCondition(new List<IBeforeTraceLookupCondition>
                        {
                            beforeLookupCondition,
                            new CancelOnFalseBoolReturn()
                        }
                    );
                }
            }

            var validatorTagCommand = new ValidatorTagCommand(controlRule.Sources, controlRule.Target, controlRule.Tags);
            // Validators pass DoNothingMapUpdater, so unlike sanitizers they give the trace map
            // updater nothing to do.
            return new PropagatorAction(
                controlRule,
                selectTargetFunction,
                beforeLookupCondition,
                _normalTraceLookup,
                EventLimitReached,
                new ValidatorTraceCreator(controlRule, validatorTagCommand, _traceBuilder, _loggingExtensions),
                traceUpdatePrecondition,
                DoNothingMapUpdater,
                _threadDataContainer);
        }
    }
}
