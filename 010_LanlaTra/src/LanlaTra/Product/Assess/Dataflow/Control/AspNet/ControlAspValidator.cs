/*
 * Runs after a validator's evaluation method returns. When validation passed, it records the
 * validated control value as a validator event on every earlier trace that reached that value. It
 * asks the reflector to initialize, checks the return value and ThisObject, and skips
 * CompareValidator when its type is string. It then gets the control's name and value and swaps
 * ThisObject for that value, so the trace lookup searches for the value. One event is built,
 * tagged with the control name and value, and then added to each matching trace and logged.
 */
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
        /// <summary>
        /// True only when the rule's signature is CompareValidator.EvaluateIsValid. Other
        /// validators never take the string-type shortcut.
        /// </summary>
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
                _doesNotValidateStringType = true;
            }

            _reflector = reflector;
            _loggingExtensions = loggingExtensions;
            _traceLookup = traceLookup;
            _tagCommand = tagCommand;
            _traceBuilder = traceBuilder;
        }

        /// <summary>
        /// Ported from the older copy of this class: the validated control value joins the traces
        /// that reached it as a validator event.
        /// </summary>
        public void Execute(ref DataflowContext context)
        {
            // GetTypeValue and GetValidatedControlDetails rely on members cached here, so nothing
            // runs unless this returns true.
            if (!_reflector.Initialize(ref context))
            {
                return;
            }

            var returnObj = context.ReturnObject;
            // Only a false boolean stops the method. A return value that is not a boolean, such as
            // null, lets processing continue.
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
                Logger.Trace(() => "Validator this object is null.");
                return;
            }

            // The type is read only for CompareValidator, whose Type property is declared on
            // BaseCompareValidator.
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

            // ThisObject now holds the value string, so the previous traces found are those for
            // that string and not for the validator.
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

            // The event's this-object names the rule's class type. The hash code comes from the
            // value string now held in ThisObject.
            telrarioEvent.ThisObject.Value = _rule.SigInfo.ClassType;
            telrarioEvent.ThisObject.HashCode = context.ThisObject.GetHashCode();
            telrarioEvent.ThisObject.NeedsHashCodeAppended = true;

            if (telrarioEvent.EventProperties == null)
            {
                telrarioEvent.EventProperties = new System.Collections.Generic.Dictionary<string, string>();
            }

            // These keys carry the validated control's ID and its value into the event.
            telrarioEvent.EventProperties.Add("control-validated", details.ValidatedControlName);
            telrarioEvent.EventProperties.Add("value-validated", details.ValidatedControlValue);

            // The same event instance goes onto every previous trace, and each trace is logged
            // after it gets the event.
            for (int i = 0; i < traceCtx.PreviousTraces.Count; i++)
            {
                var trace = traceCtx.PreviousTraces[i];
                trace.AddEvent(telrarioEvent);
                _loggingExtensions.LogTrace(trace);
            }
        }
    } //class
} //namespace
