/*
 * Turns each ControlRule into a PropagatorAction that acts either as a sanitizer or as a
 * validator. Create picks a target selector, a before-lookup condition and a trace update
 * precondition from the rule, then branches on the rule name to one of two builders. The
 * constructor builds the trace lookup, the sanitizer map updater and the two lookup-condition
 * composites once, and every action this factory makes shares them. The event-limit handler, the
 * do-nothing updater and the always-update precondition are static, so all factories share them.
 * The two builders differ only in tag command, trace creator and map updater, plus an extra
 * Boolean-return check for validators.
 */
using LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions;
using LanlaTra.Assess.DataFlow.Propagation.UpdatePreconditions;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Assess.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Control;
using LanlaTra.Product.Assess.Dataflow.Propagation;
using LanlaTra.Product.Assess.Dataflow.Propagation.CreationPreconditions;
using LanlaTra.Product.Assess.Dataflow.Propagation.Creators;
using LanlaTra.Product.Assess.Dataflow.Propagation.LookupPreconditions;
using LanlaTra.Product.Assess.Dataflow.Propagation.Lookups;
using LanlaTra.Product.Assess.Dataflow.Propagation.TraceMapUpdates;
using LanlaTra.Product.Assess.Dataflow.Propagation.UpdatePreconditions;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Product.Assess.Dataflow.Control
{
    /// <summary>
    /// The <see cref="ControlActionFactory"/> is used to create the appropriate <see cref="IDataflowAction"/> for a given <see cref="ControlRule"/>.
    /// </summary>
    public class ControlActionFactory
    {
        /// <summary>
        /// Passed to every created action, and also given to the shared lookup and the sanitizer
        /// map updater in the constructor.
        /// </summary>
        private readonly IThreadDataContainer _threadDataContainer;

        private readonly ILoggingExtensions _loggingExtensions;
        private readonly IPropagationTraceBuilder _traceBuilder;

        private readonly NormalTraceLookup _normalTraceLookup;
        private readonly SanitizerTraceMapUpdater _sanitizerTraceMapUpdater;

        /// <summary>
        /// Static instances reused by every action from every factory; none of them is built from a
        /// rule.
        /// </summary>
        private static readonly EventLimitReached EventLimitReached = new EventLimitReached();
        private static readonly DoNothingMapUpdater DoNothingMapUpdater = new DoNothingMapUpdater();
        private static readonly AlwaysUpdatePrecondition AlwaysUpdateCondition = new AlwaysUpdatePrecondition();
        /// <summary>
        /// Prebuilt composites that pair a target check with the event-limit condition;
        /// CreateBeforeTraceLookupCondition returns one of them, so all rules with the same kind of
        /// target share one instance.
        /// </summary>
        private readonly CompositeBeforeTraceLookupCondition _ignoreNullOrEmptyComposite;
        private readonly CompositeBeforeTraceLookupCondition _ignoreNullComposite;

        public ControlActionFactory(IThreadDataContainer threadDataContainer,
                                    ILoggingExtensions loggingExtensions,
                                    IPropagationTraceBuilder traceBuilder,
                                    PropagationEventLimitLookupCondition propagationEventLimitLookupCondition)
        {
            // One lookup and one sanitizer map updater serve every action this factory creates,
            // and both work through the same thread data container.
            _normalTraceLookup = new NormalTraceLookup(threadDataContainer);
            _sanitizerTraceMapUpdater = new SanitizerTraceMapUpdater(threadDataContainer);

            // The same propagationEventLimitLookupCondition instance goes into both composites,
            // after the target check in each list.
            _ignoreNullOrEmptyComposite = new CompositeBeforeTraceLookupCondition(new List<IBeforeTraceLookupCondition>
            {
                new IgnoreNullOrEmptyTargetCondition(),
                propagationEventLimitLookupCondition
            });
            _ignoreNullComposite = new CompositeBeforeTraceLookupCondition(new List<IBeforeTraceLookupCondition>
            {
                new IgnoreNullTargetCondition(),
                propagationEventLimitLookupCondition
            });

            _threadDataContainer = threadDataContainer;
            _loggingExtensions = loggingExtensions;
            _traceBuilder = traceBuilder;
        }

        /// <summary>
        /// Given a <see cref="ControlRule"/> produce a sanitizer or a validator depending on the given rule.
        /// </summary>
        /// <returns>
        /// A <see cref="PropagatorAction"/> acting as a sanitizer or as a validator.
        /// </returns>
        public IDataflowAction Create(ControlRule controlRule)
        {
            SelectTargetDelegate selectTargetFunction = RuleActionMapUtil.BuildSelectTargetFunction(controlRule.Target);

            // Both conditions are chosen before the branch, so sanitizers and validators get
            // identical target filtering and stack-denylist handling.
            IBeforeTraceLookupCondition beforeLookupCondition = CreateBeforeTraceLookupCondition(controlRule);
            ITraceUpdatePrecondition traceUpdatePrecondition = CreateTraceUpdatePrecondition(controlRule);

            //propagation rules that should be treated as validators and stop the propagation of taint
            if (controlRule.Name.Contains("validators"))
            {
                // The test is an ordinal, case-sensitive substring match on the rule name. A name
                // containing "validators" anywhere comes here, while one spelled "Validators"
                // falls through to the sanitizer branch.
                return CreateValidator(controlRule, selectTargetFunction, beforeLookupCondition, traceUpdatePrecondition);
            }
            else
            {
                // Any rule whose name lacks that substring becomes a sanitizer; there is no third
                // outcome.
                return CreateSanitizer(controlRule, selectTargetFunction, beforeLookupCondition, traceUpdatePrecondition);
            }
        }

        /// <summary>
        /// An propagation rules can have a stack-trace-denylist.
        /// If this is the case we need to evaluate these stacktraces.
        /// This is handled by the <see cref="StackDenyListPrecondition"/>.
        /// </summary>
        private ITraceUpdatePrecondition CreateTraceUpdatePrecondition(DataflowRule rule)
        {
            int count = rule.StackDenyList.Length;
            // An empty denylist (Length 0) gets the shared always-update instance. A non-empty one
            // gets a fresh StackDenyListPrecondition bound to this rule, so rules share no
            // denylist state.
            if (count <= 0)
            {
                return AlwaysUpdateCondition;
            }
            return new StackDenyListPrecondition(rule);
        }

        /// <summary>
        /// We need to ignore a lot of invalid targets, ie: empty trings, null values.
        /// </summary>
        private IBeforeTraceLookupCondition CreateBeforeTraceLookupCondition(ControlRule controlRule)
        {
            // A string target also skips an empty value, so a result of "" is not looked up. Any
            // other target type is skipped only when null.
            if (controlRule.IsTargetOfType("System.String"))
            {
                return _ignoreNullOrEmptyComposite;
            }
            return _ignoreNullComposite;
        }

        /// <summary>
        /// Create a sanitizer <see cref="PropagatorAction"/>
        /// </summary>
        private IDataflowAction CreateSanitizer(ControlRule controlRule, SelectTargetDelegate selectTargetFunction, IBeforeTraceLookupCondition beforeLookupCondition, ITraceUpdatePrecondition traceUpdatePrecondition)
        {
            // The tag command takes the rule's sources, target and tags; the trace creator below
            // applies it when it builds the new trace.
            var sanitizerTagCommand = new SanitizerTagCommand(controlRule.Sources, controlRule.Target, controlRule.Tags);
            // The sanitizer map updater records the new trace for the target. This is the step the
            // validator builder swaps for the do-nothing updater.
            return new PropagatorAction(
                controlRule,
                selectTargetFunction,
                beforeLookupCondition,
                _normalTraceLookup,
                EventLimitReached,
                new NormalTraceCreator(controlRule, sanitizerTagCommand, _traceBuilder),
                traceUpdatePrecondition,
                _sanitizerTraceMapUpdater,
                _threadDataContainer);
        }

        /// <summary>
        /// Create a validator <see cref="PropagatorAction"/>
        /// </summary>
        private IDataflowAction CreateValidator(ControlRule controlRule, SelectTargetDelegate selectTargetFunction, IBeforeTraceLookupCondition beforeLookupCondition, ITraceUpdatePrecondition traceUpdatePrecondition)
        {
            //validators returning a boolean only apply when they return true
            if (controlRule.MethodSignature != "System.Boolean System.Boolean.Parse(System.String)")
            {
                // Boolean.Parse is excluded by its exact signature even though it returns
                // System.Boolean, so it keeps the plain condition. For any other Boolean-returning
                // validator, a new composite is wrapped around the passed-in condition, so the
                // shared composite that other rules use is left unchanged.
                if (controlRule.SigInfo.ReturnType == "System.Boolean")
                {
                    beforeLookupCondition = new CompositeBeforeTraceLookupCondition(new List<IBeforeTraceLookupCondition>
                    {
                        beforeLookupCondition,
                        new CancelOnFalseBoolReturn()
                    });
                }
            }

            // Validators get their own tag command and a trace creator that also receives the
            // logging extensions.
            var validatorTagCommand = new ValidatorTagCommand(controlRule.Sources, controlRule.Target, controlRule.Tags);
            // Validators pass the shared DoNothingMapUpdater where sanitizers pass the sanitizer
            // map updater.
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
