/*
 * Handles the HtmlSanitizer.Sanitize dataflow event and records a trace for the returned string.
 * Execute returns early unless there is an instance, the first argument and the return value are
 * non-empty strings, and argument 0 is already tracked. It then asks the injected reflector about
 * the configuration and builds the trace from one of two rule and tag-command pairs. The resulting
 * trace is handed to the trace-map updater, keyed by the return object. Sources and Target are set
 * in the static constructor, which runs before the instance field initializers that use them.
 */
namespace LanlaTra.Product.Assess.DataFlow.Control
{
    using DalteNo.Logs;
    using DalteNo.Policy.Dataflow;
    using LanlaTra.Instrumentation;
    using LanlaTra.Instrumentation.Policy;
    using LanlaTra.Instrumentation.Policy.DataFlow;
    using LanlaTra.Model.Trace;
    using LanlaTra.Product.Assess.DataFlow.Propagation.Creators;
    using LanlaTra.Product.Assess.DataFlow.Propagation.Lookups;
    using LanlaTra.Product.Assess.DataFlow.Propagation.TraceMapUpdates;
    using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
    using LanlaTra.Product.Assess.DataFlow.TagCommands;
    using LanlaTra.Product.Assess.DataFlow.Tracking;
    using NLog;

    /// <summary>
    /// Implementation of <see cref="IDataFlowAction"/> for HtmlSanitizer.Sanitize.
    /// The result is treated as HTML encoded only when the sanitizer uses its
    /// default configuration; otherwise the existing tags are kept.
    /// </summary>
    public class HtmlSanitizer8Callback : IDataFlowAction
    {
        /// <summary>
        /// Assigned in the static constructor.
        /// </summary>
        private static readonly ILogger Logger;
        public const string CallBackRuleName = nameof(HtmlSanitizer8Callback);

        private readonly IHtmlSanitizer8Reflector _sanitizerReflector;
        private readonly NormalTraceLookup _traceLookup;
        private readonly IPropagationTraceBuilder _traceBuilder;
        private readonly SanitizerTraceMapUpdater _sanitizerTraceMapUpdater;

        /// <summary>
        /// Used on the default path: adds the HtmlEncoded tag to the return value from the source
        /// parameter.
        /// </summary>
        private readonly SanitizerTagCommand _sanitizerTagCommand =
            new SanitizerTagCommand(
                Sources,
                new DataPointer("target", DataPointerType.Return),
                new[] { EventTag.HtmlEncoded });

        private readonly KeepTagCommand _keepTagCommand = new KeepTagCommand(Sources);

        /// <summary>
        /// Identifies the three-argument Sanitize overload that both rules below describe.
        /// </summary>
        private const string MethodSignature = "System.String Ganss.Xss.HtmlSanitizer.Sanitize(System.String,System.String,AngleSharp.IMarkupFormatter)";
        private static readonly DataPointer[] Sources;
        private static readonly DataPointer Target;
        /// <summary>
        /// Control rule paired with _sanitizerTagCommand when the configuration is default.
        /// </summary>
        private readonly DataFlowRule _sanitizerRule =
            new ControlRule(
                "html-sanitize",
                new CommonRuleDetails(
                    MethodSignature,
                    isEnabled: true,
                    classNameWithoutNamespace: ""),
                tags: new[] { EventTag.HtmlEncoded },
                target: Target,
                sources: Sources,
                TagCommand.CONTROL_SANITIZER,
                new StackDenylist(null));
        /// <summary>
        /// Propagator rule with KEEP, paired with _keepTagCommand when the configuration differs
        /// from the defaults.
        /// </summary>
        private readonly DataFlowRule _propagationRule =
            new PropagatorRule(
                new CommonRuleDetails(
                    MethodSignature,
                    isEnabled: true,
                    classNameWithoutNamespace: ""),
                Sources,
                Target,
                TagCommand.KEEP,
                new StackDenylist(null),
                OperationType.None);

        public HtmlSanitizer8Callback(
            IHtmlSanitizer8Reflector sanitizerReflector,
            NormalTraceLookup traceLookup,
            IPropagationTraceBuilder traceBuilder,
            SanitizerTraceMapUpdater sanitizerTraceMapUpdater)
        {
            this._sanitizerReflector = sanitizerReflector;
            this._traceLookup = traceLookup;
            this._traceBuilder = traceBuilder;
            this._sanitizerTraceMapUpdater = sanitizerTraceMapUpdater;
        }

        /// <summary>
        /// Tracks calls to HtmlSanitizer.Sanitize and marks the result as
        /// sanitized only when the sanitizer uses its default configuration.
        /// </summary>
        public void Execute(ref DataFlowContext context)
        {
            // Retrieve parameters to the callback
            var thisObject = context.ThisObject;
            // Without an instance, the reflector has no object whose configuration it could read.
            if (thisObject == null)
            {
                return;
            }

            // Only the first argument, the HTML input, is checked; the other two arguments are
            // ignored.
            object firstParam = context.ParamArray[0];
            if (!(firstParam is string stringSource))
            {
                return;
            }
            // Empty strings carry no data to track, so no trace is made for them.
            if (string.IsNullOrEmpty(stringSource))
            {
                return;
            }

            if (!(context.ReturnObject is string stringTarget))
            {
                return;
            }
            if (string.IsNullOrEmpty(stringTarget))
            {
                return;
            }

            // Check if these strings are being tracked
            var trackingContext = _traceLookup.GetPreviousTraces(ref context, Sources);
            if (trackingContext == null || !trackingContext.IsParameterTracked(0))
            {
                return;
            }

            // Keep or sanitize based on if options are not the default
            AssessTrace trace;
            // When reflection failed, the reflector answers true, so this takes the sanitize path.
            if (!_sanitizerReflector.IsSanitizerUsingDefaultConfiguration(thisObject))
            {
                Logger.Trace(() =>
                     "HtmlSanitizer.Sanitize is NOT using default configuration. Security of HtmlSanitizer cannot be determined. Sanitize was called on '" + stringSource + "' which will NOT be treated as sanitized.");
                trace = this._traceBuilder.Create(this._propagationRule, ref context, trackingContext, this._keepTagCommand);
            }
            else
            {
                trace = this._traceBuilder.Create(this._sanitizerRule, ref context, trackingContext, this._sanitizerTagCommand);
            }
            // The builder may return null, in which case the trace map is left unchanged.
            if (trace == null)
            {
                return;
            }

            // Update trace map
            var plan = new TraceUpdatePlan(context.ReturnObject, trace);
            this._sanitizerTraceMapUpdater.UpdateTraceMap(plan);
        }

        static HtmlSanitizer8Callback()
        {
            Logger = NLogManager.CreateLogger(nameof(HtmlSanitizer8Callback));
            Target = new DataPointer("target", DataPointerType.Return);
            Sources = new[]
            {
                new DataPointer("source", DataPointerType.Parameter, 0)
            };
        }
    }
}
