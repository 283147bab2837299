/*
 * Stores what a data-flow control action for an ASP.NET validator rule uses: the rule, a validator
 * reflector, a trace lookup, a tag command, a trace builder and logging helpers, all passed
 * through the constructor. It also records whether the rule targets CompareValidator's
 * EvaluateIsValid method, because that validator treats null or empty strings differently from the
 * others.
 */
using System;
using LanlaTra.Assess.DataFlow;
using LanlaTra.Assess.DataFlow.Control.AspNet;
using LanlaTra.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Utilities;
using LanlaTra.Platform;
using LanlaTra.Profiler;

namespace LanlaTra.Assess.DataFlow.Control.AspNet
{
    public class ControlAspValidator : IDataFlowAction
    {
        private readonly ControlRule _rule;
        /// <summary>
        /// True only when the rule signature equals the CompareValidator.EvaluateIsValid string
        /// exactly, since == on strings is an ordinal, case-sensitive comparison.
        /// </summary>
        private readonly bool _doesNotValidateStringType;
        private readonly ILoggingExtensions _loggingExtensions;
        private readonly ITraceLookup _traceLookup;
        private readonly ITagCommand _tagCommand;
        private readonly IPropagationTraceBuilder _traceBuilder;
        private readonly IAspNetValidatorReflector _reflector;
        private static readonly NLog.ILogger Logger = Common.Logs.NLogManager.CreateLogger("ControlAspValidator");

        public ControlAspValidator(ControlRule rule, IAspNetValidatorReflector reflector, ITraceLookup traceLookup, ITagCommand tagCommand, IPropagationTraceBuilder traceBuilder, ILoggingExtensions loggingExtensions)
        {
            _rule = rule;
            _reflector = reflector;
            _traceLookup = traceLookup;
            _tagCommand = tagCommand;
            _traceBuilder = traceBuilder;
            _loggingExtensions = loggingExtensions;
            // all but compare validator return false for a null/empty string type
            _doesNotValidateStringType = rule.MethodSignature == "System.Boolean System.Web.UI.WebControls.CompareValidator.EvaluateIsValid()";
        }
    }

}
