/*
 * Turns a ControlRule from policy into a PropagatorAction, choosing a sanitizer or validator shape
 * from the rule's name. Both shapes share the target selector, a null check before trace lookup,
 * the normal trace lookup and the event-limit check. They differ in how the trace is created and
 * whether the trace map is updated. Sanitizers build a new trace through NormalTraceCreator and
 * record it with SanitizerTraceMapUpdater. Validators append an event to the existing traces and
 * leave the map alone.
 */
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using LanlaTra.Actions;
using LanlaTra.Assess.DataFlow.Propagation;
using LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions;
using LanlaTra.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions;
using LanlaTra.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Assess.DataFlow.Propagation.TraceMapUpdates;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;
using LanlaTra.Utilities;
using NLog;

namespace LanlaTra.Assess.DataFlow.Control
{
    public class ControlActionFactory
    {
        private readonly IAssessContext _assessContext;
        private readonly ILoggingExtensions _loggingExtensions;
        private readonly IPropagationTraceBuilder _traceBuilder;

        public ControlActionFactory(IAssessContext assessContext, ILoggingExtensions loggingExtensions, IPropagationTraceBuilder traceBuilder)
        {
            _assessContext = assessContext;
            _loggingExtensions = loggingExtensions;
            _traceBuilder = traceBuilder;
        }

        public IDataFlowAction Create(ControlRule controlRule)
        {
            var selectTargetFunction = RuleActionMapUtil.BuildSelectTargetFunction(controlRule.Target);
            var beforeLookupCondition = CreateBeforeTraceLookupCondition(controlRule);

            // Any rule whose name contains the lowercase substring "validators" becomes a
            // validator; the match is case-sensitive, so every other name, including one
            // containing "Validators", becomes a sanitizer.
            return controlRule.Name.Contains("validators") ?
                CreateValidator(controlRule, selectTargetFunction, beforeLookupCondition) :
                CreateSanitizer(controlRule, selectTargetFunction, beforeLookupCondition);
        }

        private IBeforeTraceLookupCondition CreateBeforeTraceLookupCondition(ControlRule controlRule)
        {
            // For System.String targets an empty value is skipped as well as null; for any other
            // target type only null is skipped.
            if (controlRule.IsTargetOfType("System.String"))
            {
                return new IgnoreNullOrEmptyTargetCondition();
            }

            return new IgnoreNullTargetCondition();
        }

        private IDataFlowAction CreateSanitizer(ControlRule controlRule, SelectTargetDelegate selectTargetFunction, IBeforeTraceLookupCondition beforeLookupCondition)
        {
            var tagCommand = new ControlTagCommand(controlRule.Sources, controlRule.Target, controlRule.Tag);

            return new PropagatorAction(
                controlRule,
                selectTargetFunction,
                beforeLookupCondition,
                new NormalTraceLookup(_assessContext),
                new EventLimitReached(),
                new NormalTraceCreator(controlRule, tagCommand, _traceBuilder),
                new SanitizerTraceMapUpdater(_assessContext));
        }

        private IDataFlowAction CreateValidator(ControlRule controlRule, SelectTargetDelegate selectTargetFunction, IBeforeTraceLookupCondition beforeLookupCondition)
        {
            // Boolean-returning validators skip calls that return false; Boolean.Parse is left out
            // because its bool result is the parsed input, not a pass or fail verdict.
            if ((controlRule.MethodSignature != "System.Boolean System.Boolean.Parse(System.String)") &&
                controlRule.SigInfo.ReturnType == "System.Boolean")
            {
                // Wraps the existing null check together with CancelOnFalseBoolReturn so both are
                // consulted before trace lookup; the original condition is kept inside the
                // composite, not replaced.
                beforeLookupCondition = new CompositeBeforeTraceLookupCondition(new List<IBeforeTraceLookupCondition>
                {
                    beforeLookupCondition,
                    new CancelOnFalseBoolReturn()
                });
            }

            var tagCommand = new ControlTagCommand(controlRule.Sources, controlRule.Target, controlRule.Tag);

            // ValidatorTraceCreator appends its event to the existing traces in place and always
            // returns no update plan, which is why the map updater here does nothing.
            return new PropagatorAction(
                controlRule,
                selectTargetFunction,
                beforeLookupCondition,
                new NormalTraceLookup(_assessContext),
                new EventLimitReached(),
                new ValidatorTraceCreator(controlRule, tagCommand, _traceBuilder, _loggingExtensions),
                new DoNothingMapUpdater());
        }
    }
}
