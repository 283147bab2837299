/*
 * Runs after an ASP.NET validator's evaluation. If validation passed, it reads the validated
 * control's name and value through the reflector and finds the earlier traces for that value. It
 * then appends one control event to each of those traces and logs it. For the CompareValidator
 * rule, nothing is recorded when the validator's Type is string.
 */
using System;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Utilities;

namespace LanlaTra.Assess.DataFlow.Control.AspNet
{
    public class ControlAspValidator : IDataFlowAction
    {
        private readonly ControlRule _rule;
        private readonly bool _doesNotValidateStringType;

        private readonly ILoggingExtensions _loggingExtensions;
        private readonly ITraceLookup _traceLookup;
        private readonly ITagCommand _tagCommand;
        private readonly IPropagationTraceBuilder _traceBuilder;

        private readonly IAspNetValidatorReflector _reflector;


        public ControlAspValidator(
            ControlRule rule,
            IAspNetValidatorReflector reflector,
            ITraceLookup traceLookup,
            ITagCommand tagCommand,
            IPropagationTraceBuilder traceBuilder,
            ILoggingExtensions loggingExtensions)
        {
            _rule = rule;
            _reflector = reflector;
            _loggingExtensions = loggingExtensions;
            _traceLookup = traceLookup;
            _tagCommand = tagCommand;
            _traceBuilder = traceBuilder;

            // Only an exact match of the CompareValidator signature turns on the string-type
            // check.
            if (rule.MethodSignature == "System.Boolean System.Web.UI.WebControls.CompareValidator.EvaluateIsValid()")
            {
                _doesNotValidateStringType = true;
            }
        }

        public void Execute(ref DataFlowContext context)
        {
            // If reflection setup fails, every call returns here, since the reflector does not
            // retry.
            if (!_reflector.Initialize(ref context))
            {
                return;
            }

            var returnObj = context.ReturnObject;
            // A return value that is not a bool does not stop processing; only an explicit false
            // does.
            if (returnObj is bool result)
            {
                if (!result)
                {
                    // If validation failed, there is no point in continuing
                    return;
                }
            }

            if (context.ThisObject == null)
            {
                Logging.LogVerbose(() => "Validator this object is null.");
                return;
            }

            // The comparison ignores case, so a Type of "String" also ends processing here.
            if (_doesNotValidateStringType &&
                string.Compare(_reflector.GetTypeValue(ref context), "string", StringComparison.OrdinalIgnoreCase) == 0)
            {
                // Validator does not validate string types
                return;
            }

            var details = _reflector.GetValidatedControlDetails(ref context);
            if (details == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(details.ValidatedControlValue))
            {
                // Mapping is "untyped", so we cannot match empty strings
                return;
            }

            // We want to propagate the validator control value
            context.ThisObject = details.ValidatedControlValue;

            // The lookup runs against the value string just assigned to ThisObject, not against
            // the validator.
            var traceCtx = _traceLookup.GetPreviousTraces(ref context, _rule.Sources);
            if (traceCtx == null || !traceCtx.HasPreviousTraces)
            {
                return;
            }

            var telrarioEvent = _traceBuilder.CreateEvent(_rule, ref context, traceCtx, _tagCommand);
            if (telrarioEvent == null)
            {
                return;
            }

            // The event shows the validator's class type, with the hash code of the validated
            // value string appended.
            telrarioEvent.ThisObject.Value = _rule.SigInfo.ClassType;
            telrarioEvent.ThisObject.HashCode = context.ThisObject.GetHashCode();
            telrarioEvent.ThisObject.NeedsHashCodeAppended = true;

            if (telrarioEvent.EventProperties == null)
            {
                telrarioEvent.EventProperties = new System.Collections.Generic.Dictionary<string, string>();
            }

            // Dictionary.Add throws ArgumentException if a dictionary supplied by the builder
            // already holds either key.
            telrarioEvent.EventProperties.Add("control-validated", details.ValidatedControlName);
            telrarioEvent.EventProperties.Add("value-validated", details.ValidatedControlValue);

            // The same event instance is appended to every previous trace, and each trace is
            // logged after the event is added.
            for (int i = 0; i < traceCtx.PreviousTraces.Count; i++)
            {
                var trace = traceCtx.PreviousTraces[i];
                trace.Events.Add(telrarioEvent);
                _loggingExtensions.LogTrace(trace);
            }
        }
    }
}
