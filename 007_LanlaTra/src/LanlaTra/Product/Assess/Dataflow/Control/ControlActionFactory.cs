/*
 * Turns a ControlRule into an IDataFlowAction by choosing between a validator and a sanitizer
 * PropagatorAction based on the rule name. Create first derives three inputs: a target selector, a
 * trace-update precondition and a before-lookup condition. It then hands them to CreateValidator
 * or CreateSanitizer, which differ in the tag command, trace creator and trace-map updater they
 * supply. The lookup composites, NormalTraceLookup and SanitizerTraceMapUpdater are built once per
 * factory and reused by every action it creates, while the static helpers are shared by all
 * factories.
 */
using System.Linq;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Propagation;
using LanlaTra.Product.Assess.DataFlow.Propagation.CreationPreconditions;
using LanlaTra.Product.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Product.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Product.Assess.DataFlow.Propagation.LookupPreconditions;
using LanlaTra.Product.Assess.DataFlow.Propagation.TraceMapUpdates;
using LanlaTra.Product.Assess.DataFlow.Propagation.UpdatePreconditions;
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
        /// Stateless helpers assigned in the static constructor, so every PropagatorAction built by
        /// any factory instance receives the same objects.
        /// </summary>
        private static readonly EventLimitReached EventLimitReached;
        private static readonly DoNothingMapUpdater DoNothingMapUpdater;
        private static readonly AlwaysUpdatePrecondition AlwaysUpdateCondition;

        private readonly CompositeBeforeTraceLookupCondition
            _ignoreNullOrEmptyComposite;

        private readonly CompositeBeforeTraceLookupCondition
            _ignoreNullComposite;

        public ControlActionFactory(IThreadDataContainer threadDataContainer, ILoggingExtensions loggingExtensions, IPropagationTraceBuilder traceBuilder, PropagationEventLimitLookupCondition propagationEventLimitLookupCondition)
        {
            _threadDataContainer = threadDataContainer;
            _loggingExtensions = loggingExtensions;
            _traceBuilder = traceBuilder;

            // Both composites end with the same injected event-limit condition and differ only in
            // their first check, null-or-empty versus null, as selected in
            // CreateBeforeTraceLookupCondition.
            _ignoreNullOrEmptyComposite = new CompositeBeforeTraceLookupCondition(new System.Collections.Generic.List<IBeforeTraceLookupCondition>()
            {
                new IgnoreNullOrEmptyTargetCondition(),
                propagationEventLimitLookupCondition
            });
            _ignoreNullComposite = new CompositeBeforeTraceLookupCondition(new System.Collections.Generic.List<IBeforeTraceLookupCondition>()
            {
                new IgnoreNullTargetCondition(),
                propagationEventLimitLookupCondition
            });

            // Built from the same thread data container the actions receive, and shared by all
            // actions from this factory; only sanitizers use the map updater.
            _normalTraceLookup = new NormalTraceLookup(threadDataContainer);
            _sanitizerTraceMapUpdater = new SanitizerTraceMapUpdater(threadDataContainer);
        }

        public IDataFlowAction Create(ControlRule controlRule)
        {
            var selectTargetFunction = RuleActionMapUtil.BuildSelectTargetFunction(controlRule.Target);
            ITraceUpdatePrecondition traceUpdatePrecondition = CreateTraceUpdatePrecondition(controlRule);
            var beforeLookupCondition = CreateBeforeTraceLookupCondition(controlRule);

            // Contains is an ordinal, case-sensitive substring test, so a rule named
            // "x-validators" becomes a validator while every other name, including one containing
            // "Validators", takes the sanitizer path.
            if (controlRule.Name.Contains("validators"))
            {
                return CreateValidator(controlRule, selectTargetFunction, beforeLookupCondition, traceUpdatePrecondition);
            }

            return CreateSanitizer(controlRule, selectTargetFunction, beforeLookupCondition, traceUpdatePrecondition);
        }

        private ITraceUpdatePrecondition CreateTraceUpdatePrecondition(DataFlowRule rule)
        {
            // A rule with at least one deny-list entry gets its own StackDenyListPrecondition;
            // with an empty list, all rules share the single AlwaysUpdateCondition instance.
            if (rule.StackDenyList.Length > 0)
            {
                return new StackDenyListPrecondition(rule);
            }
            return AlwaysUpdateCondition;
        }

        private IBeforeTraceLookupCondition CreateBeforeTraceLookupCondition(ControlRule controlRule)
        {
            // String targets get the composite starting with IgnoreNullOrEmptyTargetCondition, and
            // every other target type gets the null-only variant; neither is rebuilt per rule.
            if (controlRule.IsTargetOfType("System.String"))
            {
                return _ignoreNullOrEmptyComposite;
            }

            return _ignoreNullComposite;
        }

        private IDataFlowAction CreateSanitizer(ControlRule controlRule, SelectTargetDelegate selectTargetFunction, IBeforeTraceLookupCondition beforeLookupCondition, ITraceUpdatePrecondition traceUpdatePrecondition)
        {
            // Sanitizer actions record traces through _sanitizerTraceMapUpdater, whereas
            // validators are given DoNothingMapUpdater.
            var sanitizerTagCommand = new SanitizerTagCommand(controlRule.Sources, controlRule.Target, controlRule.Tags);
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

        private IDataFlowAction CreateValidator(ControlRule controlRule, SelectTargetDelegate selectTargetFunction, IBeforeTraceLookupCondition beforeLookupCondition, ITraceUpdatePrecondition traceUpdatePrecondition)
        {
            // A validator whose method returns System.Boolean gets CancelOnFalseBoolReturn
            // appended after its lookup condition, wrapped in a new composite so the shared
            // composites stay unchanged. Boolean.Parse is excluded by exact signature match even
            // though it returns System.Boolean, so it keeps the plain condition.
            if (controlRule.MethodSignature != "System.Boolean System.Boolean.Parse(System.String)")
            {
                if (controlRule.SigInfo.ReturnType == "System.Boolean")
                {
                    beforeLookupCondition = new CompositeBeforeTraceLookupCondition(new System.Collections.Generic.List<IBeforeTraceLookupCondition>()
                    {
                        beforeLookupCondition,
                        new CancelOnFalseBoolReturn()
                    });
                }
            }
            var validatorTagCommand = new ValidatorTagCommand(controlRule.Sources, controlRule.Target, controlRule.Tags);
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

        /// <summary>
        /// Runs once before the type is first used, so the static helpers are set before any
        /// instance can pass them on.
        /// </summary>
        static ControlActionFactory()
        {
            EventLimitReached = new EventLimitReached();
            DoNothingMapUpdater = new DoNothingMapUpdater();
            AlwaysUpdateCondition = new AlwaysUpdatePrecondition();
        }

    }
}
