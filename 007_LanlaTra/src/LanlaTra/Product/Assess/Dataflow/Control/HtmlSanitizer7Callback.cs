/*
 * Handles calls to HtmlSanitizer.Sanitize by deriving a trace for the returned string from the
 * trace on its first argument. Execute returns early unless there is an instance, a non-empty
 * string input, a non-empty string result and a tracked parameter 0. It then asks the reflector
 * whether the sanitizer instance uses its default configuration. If it does, the result is traced
 * under the html-sanitize control rule with an HtmlEncoded tag command; otherwise it is traced
 * under a KEEP propagator rule. In both cases the trace is stored through the sanitizer trace-map
 * updater.
 */
using LanlaTra.AspNet;
using LanlaTra.DataFlow.Exceptions;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Product.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Product.Assess.DataFlow.Propagation.TraceMapUpdates;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using LanlaTra.Product.Assess.DataFlow.Trigger;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Product.Assess.DataFlow.TagCommands;
using LanlaTra.Utilities;

namespace LanlaTra.Product.Assess.DataFlow.Control
{
    public class HtmlSanitizer7Callback : IDataFlowAction
    {
        private static readonly NLog.ILogger Logger;

        public const string CallBackRuleName = "HtmlSanitizer7Callback";

        private readonly IHtmlSanitizer7Reflector _sanitizerReflector;
        private readonly NormalTraceLookup _traceLookup;
        private readonly IPropagationTraceBuilder _traceBuilder;
        private readonly SanitizerTraceMapUpdater _sanitizerTraceMapUpdater;

        private const string MethodSignature =
            "System.String Ganss.XSS.HtmlSanitizer.Sanitize(System.String,System.String,AngleSharp.IMarkupFormatter)";
        /// <summary>
        /// Sources and Target are set in the static constructor, which the runtime runs before any
        /// instance is constructed, so the instance field initializers below that read them see
        /// initialized values.
        /// </summary>
        private static readonly DataPointer[] Sources;
        private static readonly DataPointer Target;
        /// <summary>
        /// The sanitizer command gets its own new return DataPointer and EventTag.HtmlEncoded,
        /// while _keepTagCommand receives only Sources.
        /// </summary>
        private readonly SanitizerTagCommand _sanitizerTagCommand =
            new SanitizerTagCommand(Sources, new DataPointer("target", DataPointerType.Return), new[] { EventTag.HtmlEncoded });
        private readonly KeepTagCommand _keepTagCommand =
            new KeepTagCommand(Sources);
        /// <summary>
        /// Both rules use the same method signature and the Sources and Target pointers; Execute
        /// picks one per call depending on the sanitizer configuration.
        /// </summary>
        private readonly DataFlowRule _sanitizerRule = new ControlRule(
            "html-sanitize", new CommonRuleDetails("System.String Ganss.XSS.HtmlSanitizer.Sanitize(System.String,System.String,AngleSharp.IMarkupFormatter)", true, "", false, false, null, null, null), new EventTag[] { EventTag.HtmlEncoded },
            Target, Sources, TagCommand.CONTROL_SANITIZER, new StackDenylist(null));

        private readonly DataFlowRule _propagationRule = new PropagatorRule(
            new CommonRuleDetails("System.String Ganss.XSS.HtmlSanitizer.Sanitize(System.String,System.String,AngleSharp.IMarkupFormatter)", true, "", false, false, null, null, null), Sources, Target, TagCommand.KEEP, new StackDenylist(null), OperationType.None);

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
            object thisObject = context.ThisObject;
            if (thisObject == null)
            {
                return;
            }

            // Only the first parameter, the first System.String in the signature, is inspected; a
            // non-string or empty value ends the callback without creating a trace.
            var arg0 = context.ParamArray[0];
            if (!(arg0 is string inputValue))
            {
                return;
            }
            if (string.IsNullOrEmpty(inputValue))
            {
                return;
            }

            var outputValue = context.ReturnObject as string;
            if (outputValue == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(outputValue))
            {
                return;
            }

            // The lookup uses Sources, which points at parameter 0; a null result or an untracked
            // parameter 0 ends the callback.
            var traceContext = _traceLookup.GetPreviousTraces(ref context, Sources);
            if (traceContext == null || !traceContext.IsParameterTracked(0))
            {
                return;
            }

            AssessTrace newTrace;
            if (_sanitizerReflector.IsSanitizerUsingDefaultConfiguration(thisObject))
            {
                newTrace = _traceBuilder.Create(_sanitizerRule, ref context, traceContext, _sanitizerTagCommand);
            }
            else
            {
                // The message is passed as a lambda, so the concatenation with the input value is
                // performed only if the logger evaluates it.
                Logger.Trace(() => "HtmlSanitizer.Sanitize is NOT using default configuration. Security of HtmlSanitizer cannot be determined. Sanitize was called on '" + inputValue + "' which will NOT be treated as sanitized.");
                newTrace = _traceBuilder.Create(_propagationRule, ref context, traceContext, _keepTagCommand);
            }

            // The builder can return null, in which case the trace map is left untouched.
            if (newTrace == null)
            {
                return;
            }

            // The plan attaches the new trace to the return object, so the trace is stored for the
            // output string rather than the input.
            var updatePlan = new TraceUpdatePlan(context.ReturnObject, newTrace);
            _sanitizerTraceMapUpdater.UpdateTraceMap(updatePlan);
        }

        static HtmlSanitizer7Callback()
        {
            Logger = NLogManager.CreateLogger(CallBackRuleName);
            Target = new DataPointer("target", DataPointerType.Return);
            Sources = new[] { new DataPointer("source", DataPointerType.Parameter, 0) };
        }
    }
}
