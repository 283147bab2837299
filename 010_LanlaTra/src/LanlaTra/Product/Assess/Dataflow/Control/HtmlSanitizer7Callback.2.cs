/*
 * Handles HtmlSanitizer.Sanitize calls by giving a tracked input's trace to the returned string.
 * Execute returns early unless there is a sanitizer instance, a non-empty string in parameter 0, a
 * non-empty string return and a previous trace for parameter 0. The reflector then decides which
 * of two fixed rules builds the new trace. With the default configuration, the sanitizer rule and
 * tag command mark the result HtmlEncoded. Otherwise, the propagation rule and keep command carry
 * the input's tags over unchanged, so the output is not marked as sanitized. The resulting trace
 * is written for the return object through the sanitizer trace map updater.
 */
using System;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.DataFlow;
using ControlRule = LanlaTra.Instrumentation.Policy.DataFlow.ControlRule;
using LanlaTra.Product.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Product.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Product.Assess.DataFlow.Propagation.TraceMapUpdates;
using LanlaTra.Product.Assess.DataFlow.TagCommands;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using NLog;
using LanlaTra.Model.Trace;
using ILogger = NLog.ILogger;

namespace LanlaTra.Product.Assess.DataFlow.Control
{
    public class HtmlSanitizer7Callback : IDataFlowAction
    {
        /// <summary>
        /// CallBackRuleName is a const, so it is available here even though it is declared on the
        /// next line.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger(CallBackRuleName);
        public const string CallBackRuleName = "HtmlSanitizer7Callback";

        private readonly IHtmlSanitizer7Reflector _sanitizerReflector;
        private readonly NormalTraceLookup _traceLookup;
        private readonly IPropagationTraceBuilder _traceBuilder;
        private readonly SanitizerTraceMapUpdater _sanitizerTraceMapUpdater;

        private const string MethodSignature = "System.String Ganss.XSS.HtmlSanitizer.Sanitize(System.String,System.String,AngleSharp.IMarkupFormatter)";
        /// <summary>
        /// Source index 0 is the first Sanitize argument; Execute reads ParamArray[0] and checks
        /// IsParameterTracked(0) to match.
        /// </summary>
        private static readonly DataPointer[] Sources = { new DataPointer("source", DataPointerType.Parameter, 0) };
        private static readonly DataPointer Target = new DataPointer("target", DataPointerType.Return);

        /// <summary>
        /// Sanitizer path: adds HtmlEncoded when moving tags from the source to the return value.
        /// </summary>
        private readonly SanitizerTagCommand _sanitizerTagCommand = new SanitizerTagCommand(
            Sources, new DataPointer("target", DataPointerType.Return), new[] {EventTag.HtmlEncoded});

        /// <summary>
        /// Non-default path: keeps the source's tags as they are.
        /// </summary>
        private readonly KeepTagCommand _keepTagCommand = new KeepTagCommand(Sources);
        
        /// <summary>
        /// Both rules describe the same three-argument Sanitize overload and have empty stack deny
        /// lists; they differ only in rule type and tag command.
        /// </summary>
        private readonly DataFlowRule _sanitizerRule = new ControlRule(
            "html-sanitize",
            new CommonRuleDetails("System.String Ganss.XSS.HtmlSanitizer.Sanitize(System.String,System.String,AngleSharp.IMarkupFormatter)",
                true, "", false, false, null, null, null),
            new []{ EventTag.HtmlEncoded }, 
            Target,
            Sources, TagCommand.CONTROL_SANITIZER, new StackDenylist(null));

        private readonly DataFlowRule _propagationRule = new PropagatorRule(
            new CommonRuleDetails("System.String Ganss.XSS.HtmlSanitizer.Sanitize(System.String,System.String,AngleSharp.IMarkupFormatter)",
                true, "", false, false, null, null, null),
                Sources,
                Target, TagCommand.KEEP, new StackDenylist(null), OperationType.None);
        
        public HtmlSanitizer7Callback(
            IHtmlSanitizer7Reflector sanitizerReflector,
            NormalTraceLookup traceLookup,
            IPropagationTraceBuilder traceBuilder,
            SanitizerTraceMapUpdater sanitizerTraceMapUpdater)
        {
            _sanitizerReflector = sanitizerReflector;
            _traceLookup = traceLookup;
            _traceBuilder = traceBuilder;
            _sanitizerTraceMapUpdater = sanitizerTraceMapUpdater;
        }

        public void Execute(ref DataFlowContext context)
        {
            var sanitizer = context.ThisObject;
            // A static call or missing instance leaves no configuration to inspect, so nothing is
            // recorded.
            if (sanitizer == null) return;

            var parameter = context.ParamArray[0];
            // Empty strings are skipped as well as nulls and non-strings, so "" input never
            // creates a trace.
            if (!(parameter is string parameterString) || string.IsNullOrEmpty(parameterString)) return;

            if (!(context.ReturnObject is string returnString) || string.IsNullOrEmpty(returnString)) return;

            // Only the source pointer is looked up; a null result or an untracked parameter 0
            // means there is nothing to carry over.
            var previousTraces = _traceLookup.GetPreviousTraces(ref context, Sources);
            if (previousTraces == null || !previousTraces.IsParameterTracked(0)) return;

            AssessTrace traceToAdd;
            // The check runs on every call, so a sanitizer whose configuration changes between
            // calls is judged each time.
            if (!_sanitizerReflector.IsSanitizerUsingDefaultConfiguration(sanitizer))
            {
                // The lambda delays building the message, including the possibly long input
                // string, until trace logging is enabled.
                Logger.Trace(() => "HtmlSanitizer.Sanitize is NOT using default configuration. Security of " +
                                   "HtmlSanitizer cannot be determined. Sanitize was called on '" + 
                                   parameterString + "' which will NOT be treated as sanitized.");

                traceToAdd = _traceBuilder.Create(_propagationRule, ref context, previousTraces, _keepTagCommand);
            }
            else
            {
                traceToAdd = _traceBuilder.Create(_sanitizerRule, ref context, previousTraces, _sanitizerTagCommand);
            }

            // The trace builder may decline to create a trace, in which case the trace map is left
            // unchanged.
            if (traceToAdd == null) return;

            // The trace is keyed on the returned string object, not on the input.
            var updates = new TraceUpdatePlan(context.ReturnObject, traceToAdd);
            _sanitizerTraceMapUpdater.UpdateTraceMap(updates);
        }
    }
}
