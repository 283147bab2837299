/*
 * Sets up a data-flow action for an ASP.NET validator control rule. The constructor stores,
 * read-only, the rule, a validator reflector, a trace lookup, a tag command, a propagation trace
 * builder and logging helpers. It also derives one flag from the rule's method signature.
 */
using System;
using DalteNo.Logs;
using LanlaTra.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Utilities;
using NLog;

namespace LanlaTra.Assess.DataFlow.Control.AspNet {
    public class ControlAspValidator : IDataFlowAction {
        private static readonly ILogger Logger = NLogManager.CreateLogger("ControlAspValidator");

        private readonly ControlRule _rule;
        private readonly bool _doesNotValidateStringType;
        private readonly ILoggingExtensions _loggingExtensions;
        private readonly ITraceLookup _traceLookup;
        private readonly ITagCommand _tagCommand;
        private readonly IPropagationTraceBuilder _traceBuilder;
        private readonly IAspNetValidatorReflector _reflector;

        public ControlAspValidator(ControlRule rule,
                                   IAspNetValidatorReflector reflector,
                                   ITraceLookup traceLookup,
                                   ITagCommand tagCommand,
                                   IPropagationTraceBuilder traceBuilder,
                                   ILoggingExtensions loggingExtensions) {
            _rule = rule;
            // This is an exact, case-sensitive string match. Only that full
            // CompareValidator.EvaluateIsValid signature gives true; any other signature gives
            // false, including the same method written with different spacing or namespace form.
            _doesNotValidateStringType = rule.MethodSignature == "System.Boolean System.Web.UI.WebControls.CompareValidator.EvaluateIsValid()";
            _reflector = reflector;
            _traceLookup = traceLookup;
            _tagCommand = tagCommand;
            _traceBuilder = traceBuilder;
            _loggingExtensions = loggingExtensions;
        }
    }
}
