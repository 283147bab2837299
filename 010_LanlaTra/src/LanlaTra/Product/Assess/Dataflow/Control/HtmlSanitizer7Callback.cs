/*
 * Handles the return of one HtmlSanitizer.Sanitize overload, turning a tracked input string into a
 * trace on the returned string. Execute ignores calls that have no instance or a null or empty
 * input or result. It then looks up traces for parameter 0 and stops if that parameter is
 * untracked. A reflector decides whether the sanitizer instance uses its default configuration. If
 * it does, the result gets a sanitizer trace tagged HtmlEncoded; otherwise it gets a plain KEEP
 * propagation trace, and in both cases the trace is mapped to the return object through the
 * sanitizer map updater.
 */
using DalteNo.Logs;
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
    /// The <see cref="HtmlSanitizer7Callback"/> implements sanitization and propagation for the HtmlSanitizer.Sanitize method.
    /// The result is treated as sanitized only when the sanitizer uses its default configuration.
    /// </summary>
    public class HtmlSanitizer7Callback : IDataflowAction
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(CallBackRuleName);

        //This class's rule
        public const string CallBackRuleName = "HtmlSanitizer7Callback";
        /// <summary>
        /// Signature for HtmlSanitizer.Sanitize method
        /// </summary>
        private const string MethodSignature = "System.String Ganss.XSS.HtmlSanitizer.Sanitize(System.String,System.String,AngleSharp.IMarkupFormatter)";

        /// <summary>
        /// Parameter 0 is the only source; the lookup in Execute and both tag commands use this
        /// array.
        /// </summary>
        private static readonly DataPointer[] Sources = {
            new DataPointer("source", DataPointerType.Parameter, 0),
        };

        private static readonly DataPointer Target = new DataPointer("target", DataPointerType.Return);
        private readonly IHtmlSanitizer7Reflector _sanitizerReflector;
        private readonly SanitizerTagCommand _sanitizerTagCommand = new SanitizerTagCommand(Sources, new DataPointer("target", DataPointerType.Return), new[] { EventTag.HtmlEncoded });
        private readonly KeepTagCommand _keepTagCommand = new KeepTagCommand(Sources);
        /// <summary>
        /// Two prebuilt rules for the same signature. The control rule, tagged HtmlEncoded, covers
        /// the default-configuration case, and the KEEP propagator rule covers every other
        /// configuration.
        /// </summary>
        private readonly DataflowRule _sanitizerRule = new ControlRule("html-sanitize", new CommonRuleDetails(MethodSignature), new[] { EventTag.HtmlEncoded }, Target, Sources, TagCommand.CONTROL_SANITIZER, new StackDenylist());
        private readonly DataflowRule _propagationRule = new PropagatorRule(new CommonRuleDetails(MethodSignature), Sources, Target, command: TagCommand.KEEP, new StackDenylist(), OperationType.None);
        private readonly NormalTraceLookup _traceLookup;
        private readonly IPropagationTraceBuilder _traceBuilder;
        private readonly SanitizerTraceMapUpdater _sanitizerTraceMapUpdater;


        public HtmlSanitizer7Callback(IHtmlSanitizer7Reflector sanitizerReflector,
                                      NormalTraceLookup traceLookup,
                                      IPropagationTraceBuilder traceBuilder,
                                      SanitizerTraceMapUpdater sanitizerTraceMapUpdater)
        {
            _sanitizerReflector = sanitizerReflector;
            _traceLookup = traceLookup;
            _traceBuilder = traceBuilder;
            _sanitizerTraceMapUpdater = sanitizerTraceMapUpdater;
        }

        /// <summary>
        /// Called whenever HtmlSanitizer.Sanitize returns.
        /// </summary>
        public void Execute(ref DataflowContext context)
        {
            // Without an instance there is nothing to pass to the reflector below, so the call is
            // ignored.
            if (context.ThisObject == null)
            {
                return;
            }
            object firstArg = context.ParamArray[0];

            // A first argument that is not a string, or is a null or empty string, ends the call
            // here; for example, Sanitize("") returns before any lookup.
            var source = firstArg as string;
            if (source == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(source))
            {
                return;
            }

            // The result gets the same test, so an input that sanitizes to an empty string gets no
            // trace.
            var target = context.ReturnObject as string;
            if (target == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(target))
            {
                return;
            }

            // Only parameter 0 is looked up; a null tracking context or an untracked parameter
            // means there is nothing to carry to the result.
            TrackingContext trackingContext = _traceLookup.GetPreviousTraces(ref context, Sources);
            if (trackingContext == null || !trackingContext.IsParameterTracked(0))
            {
                return;
            }

            AssessTrace newTrace;
            // When the reflector can't confirm the default configuration, the result still gets a
            // trace through the KEEP rule, but the HtmlEncoded tag is not added.
            if (_sanitizerReflector.IsSanitizerUsingDefaultConfiguration(context.ThisObject)){
                newTrace = _traceBuilder.Create(_sanitizerRule, ref context, trackingContext, _sanitizerTagCommand);
            } else
            {
                Logger.Trace(() => $"HtmlSanitizer.Sanitize is NOT using default configuration. Security of HtmlSanitizer cannot be determined. Sanitize was called on '{source}' which will NOT be treated as sanitized.");
                newTrace = _traceBuilder.Create(_propagationRule, ref context, trackingContext, _keepTagCommand);
            }
            // The builder can return null; then no trace is created and the map is left unchanged.
            if (newTrace == null)
            {
                return;
            }

            //map the active return object to the trace
            var traceUpdatePlan = new TraceUpdatePlan(context.ReturnObject, newTrace);

            //update the map so that this return value is associated with the trace
            _sanitizerTraceMapUpdater.UpdateTraceMap(traceUpdatePlan);
        }
    }
}
