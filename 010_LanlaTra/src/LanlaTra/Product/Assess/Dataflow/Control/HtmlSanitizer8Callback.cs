/*
 * Handles a call to the three-argument HtmlSanitizer 8 Sanitize method and decides how the
 * tracking on its input string carries over to the returned string. Execute skips calls that have
 * no sanitizer instance, a null or empty input or result, or an untracked first parameter. For
 * tracked input it asks the reflector whether the sanitizer keeps its default configuration. If it
 * does, the control rule builds a trace that adds the HtmlEncoded tag to the result. Otherwise the
 * propagator rule builds a trace that only keeps the existing tags, and either trace is handed to
 * the trace map updater with the return object.
 */
using System;
using System.Collections.Concurrent;
using DalteNo.Logs;
using NLog;
using DalteNo.Policy.Dataflow;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using PropagatorRule = LanlaTra.Instrumentation.Policy.Dataflow.PropagatorRule;
using ControlRule = LanlaTra.Instrumentation.Policy.Dataflow.ControlRule;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Propagation.Creators;
using LanlaTra.Product.Assess.Dataflow.Propagation.Lookups;
using LanlaTra.Product.Assess.Dataflow.Propagation.TraceMapUpdates;
using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using DataPointerType = LanlaTra.Instrumentation.DataPointerType;
using OperationType = LanlaTra.Instrumentation.Policy.Dataflow.OperationType;
using TagCommand = LanlaTra.Instrumentation.Policy.Dataflow.TagCommand;

namespace LanlaTra.Product.Assess.Dataflow.Control
{
    /// <summary>
    /// Implementation of IDataflowAction that instruments and manages control and
    /// propagation policies for the Ganss.Xss.HtmlSanitizer.Sanitize method.
    /// </summary>
    public class HtmlSanitizer8Callback : IDataflowAction
    {
        /// <summary>
        /// Named after the rule constant, which can be used here even though it is declared below.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger(CallBackRuleName);

        /// <summary>
        /// The name of the rule in the policy.yaml.
        /// </summary>
        public const string CallBackRuleName = "HtmlSanitizer8Callback";

        private readonly IHtmlSanitizer8Reflector _sanitizerReflector;

        /// <summary>
        /// Ties both rules to the overload that takes two strings and an IMarkupFormatter, so other
        /// overloads do not match this signature.
        /// </summary>
        private const string MethodSignature = "System.String Ganss.Xss.HtmlSanitizer.Sanitize(System.String,System.String,AngleSharp.IMarkupFormatter)";

        // Policy data
        private static readonly DataPointer[] Sources =
        {
            new DataPointer("source", DataPointerType.Parameter, 0),
        };

        /// <summary>
        /// Carries tags from parameter 0 to the return value and adds HtmlEncoded. It is paired
        /// only with the sanitizer rule.
        /// </summary>
        private readonly SanitizerTagCommand _sanitizerTagCommand = new SanitizerTagCommand(Sources, new DataPointer("target", DataPointerType.Return), new[] { EventTag.HtmlEncoded });
        /// <summary>
        /// Carries the tags of parameter 0 unchanged. It is paired only with the propagation rule
        /// for sanitizers that do not use the defaults.
        /// </summary>
        private readonly KeepTagCommand _keepTagCommand = new KeepTagCommand(Sources);

        /// <summary>
        /// The return-value pointer, which both rules use as their target.
        /// </summary>
        private static readonly DataPointer Target = new DataPointer("target", DataPointerType.Return);

        /// <summary>
        /// Rule for html sanitization.
        /// </summary>
        private readonly DataflowRule _sanitizerRule = new ControlRule(
            "html-sanitize",
            new CommonRuleDetails(MethodSignature, true),
            new[] { EventTag.HtmlEncoded },
            Target,
            Sources,
            TagCommand.CONTROL_SANITIZER,
            new StackDenylist(null));

        /// <summary>
        /// Rule for propagation.
        /// </summary>
        private readonly DataflowRule _propagationRule = new PropagatorRule(new CommonRuleDetails(MethodSignature, true), Sources, Target, TagCommand.KEEP, new StackDenylist(null), OperationType.None);

        // Common dataflow logic
        private readonly NormalTraceLookup _traceLookup;
        private readonly IPropagationTraceBuilder _traceBuilder;

        private readonly SanitizerTraceMapUpdater _sanitizerTraceMapUpdater;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="sanitizerReflector">Reflector</param>
        /// <param name="traceLookup">Lookup</param>
        /// <param name="traceBuilder">Common code.</param>
        /// <param name="sanitizerTraceMapUpdater">Common code.</param>
        public HtmlSanitizer8Callback(IHtmlSanitizer8Reflector sanitizerReflector, NormalTraceLookup traceLookup, IPropagationTraceBuilder traceBuilder, SanitizerTraceMapUpdater sanitizerTraceMapUpdater)
        {
            _sanitizerReflector = sanitizerReflector;
            _traceLookup = traceLookup;
            _traceBuilder = traceBuilder;
            _sanitizerTraceMapUpdater = sanitizerTraceMapUpdater;
        }

        /// <summary>
        /// Called on invocation of Ganss.Xss.HtmlSanitizer.Sanitize.
        /// </summary>
        /// <param name="context">Dataflow context.</param>
        public void Execute(ref DataflowContext context)
        {
            // The sanitizer instance is what the reflector inspects, so without it no
            // configuration can be checked and no trace is made.
            var sanitizer = context.ThisObject;
            if (sanitizer == null)
            {
                return;
            }

            // Only a string first argument is handled, because the as cast turns any other type
            // into null.
            var input = context.ParamArray[0] as string;
            if (input == null)
            {
                return;
            }

            // Empty input, like an empty result below, carries no characters to track.
            if (string.IsNullOrEmpty(input))
            {
                return;
            }

            var result = context.ReturnObject as string;
            if (result == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(result))
            {
                return;
            }

            // The lookup runs before the reflector, so the configuration check is only paid for
            // input whose parameter 0 is tracked.
            var previousTrace = _traceLookup.GetPreviousTraces(ref context, Sources);
            if (previousTrace == null || !previousTrace.IsParameterTracked(0))
            {
                return;
            }

            AssessTrace sanitizerTrace;
            // Only an unchanged default configuration earns the HtmlEncoded tag. Any change to the
            // sanitizer's allow-lists means the result is not treated as sanitized.
            if (_sanitizerReflector.IsSanitizerUsingDefaultConfiguration(sanitizer))
            {
                sanitizerTrace = _traceBuilder.Create(_sanitizerRule, ref context, previousTrace, _sanitizerTagCommand);
            }
            else
            {
                Logger.Trace(() => "HtmlSanitizer.Sanitize is NOT using default configuration. Security of HtmlSanitizer cannot be determined. Sanitize was called on '" + input + "' which will NOT be treated as sanitized.");
                // The propagation rule keeps the input's existing tags, so the returned string
                // stays tracked as not sanitized.
                sanitizerTrace = _traceBuilder.Create(_propagationRule, ref context, previousTrace, _keepTagCommand);
            }

            // When the builder returns null, the trace map is left unchanged.
            if (sanitizerTrace == null)
            {
                return;
            }

            // Pairs the returned string object with the new trace for the updater to record.
            var plan = new TraceUpdatePlan(context.ReturnObject, sanitizerTrace);
            _sanitizerTraceMapUpdater.UpdateTraceMap(plan);
        }
    }
}
