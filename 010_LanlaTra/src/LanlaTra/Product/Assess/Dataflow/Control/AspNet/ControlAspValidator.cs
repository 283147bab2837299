using System;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Propagation.Creators;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Propagation.Lookups;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Utilities;
using NLog;

namespace LanlaTra.Product.Assess.Dataflow.Control.AspNet
{
    /// <summary>
    /// Class for to add an asp validator event to any linked traces
    /// </summary>
    public class ControlAspValidator : IDataflowAction
    {
        private static readonly ILogger Logger = DalteNo.Logs.NLogManager.CreateLogger(nameof(ControlAspValidator));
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
            ILoggingExtensions loggingExtensions)
        {
            _rule = rule;

            // this decides what controller we are using
            // compare validatore does not do type checking 
            if (rule.MethodSignature == "System.Boolean System.Web.UI.WebControls.CompareValidator.EvaluateIsValid()")
            {
                // This is an exact, case-sensitive match on the full signature. Every other rule,
                // including other validators, leaves the flag false.
                _doesNotValidateStringType = true;
            }

            _reflector = reflector;
            _loggingExtensions = loggingExtensions;
            _traceLookup = traceLookup;
            _tagCommand = tagCommand;
            _traceBuilder = traceBuilder;
        }
    } //class
} //namespace
