/*
 * Handles calls to HtmlSanitizer.Sanitize. It needs the sanitizer instance, a non-empty string
 * input and a non-empty string result, and the input must already carry a trace; then it builds a
 * trace for the returned string and stores it. The result is marked HtmlEncoded only when the
 * reflector reports that the instance uses its default configuration; otherwise the output gets
 * the input's tags under the KEEP propagation rule. Both rules and both tag commands are built per
 * instance and reused on every call.
 */
using System.Runtime.CompilerServices;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Propagation;
using LanlaTra.Product.Assess.Dataflow.Propagation.Creators;
using LanlaTra.Product.Assess.Dataflow.Propagation.Lookups;
using LanlaTra.Product.Assess.Dataflow.Propagation.TraceMapUpdates;
using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using NLog;

namespace LanlaTra.Product.Assess.Dataflow.Control;

public class HtmlSanitizer7Callback : IDataflowAction
{
	private static readonly ILogger Logger = NLogManager.CreateLogger(CallBackRuleName);

	public const string CallBackRuleName = "HtmlSanitizer7Callback";

	private readonly IHtmlSanitizer7Reflector _sanitizerReflector;

	private readonly NormalTraceLookup _traceLookup;

	private readonly IPropagationTraceBuilder _traceBuilder;

	private readonly SanitizerTraceMapUpdater _sanitizerTraceMapUpdater;

	private const string MethodSignature = "System.String Ganss.XSS.HtmlSanitizer.Sanitize(System.String,System.String,AngleSharp.IMarkupFormatter)";

	/// <summary>
	/// The first argument is the only source, and Target points at the return value.
	/// </summary>
	private static readonly DataPointer[] Sources = new DataPointer[1] { new DataPointer("source", DataPointerType.Parameter, 0) };

	private static readonly DataPointer Target = new DataPointer("target", DataPointerType.Return);

	private readonly SanitizerTagCommand _sanitizerTagCommand = new SanitizerTagCommand(Sources, new DataPointer("target", DataPointerType.Return), new EventTag[1] { EventTag.HtmlEncoded });

	private readonly KeepTagCommand _keepTagCommand = new KeepTagCommand(Sources);

	/// <summary>
	/// Two rules for the same signature: a control rule adding HtmlEncoded for the
	/// default-configuration case, and a KEEP propagator rule for every other configuration.
	/// </summary>
	private readonly DataflowRule _sanitizerRule = new ControlRule("html-sanitize", new CommonRuleDetails("System.String Ganss.XSS.HtmlSanitizer.Sanitize(System.String,System.String,AngleSharp.IMarkupFormatter)", useFullSignature: true, "", isExcluded: false, enableReferenceTracking: false, null, null, null), new EventTag[1] { EventTag.HtmlEncoded }, Target, Sources, TagCommand.CONTROL_SANITIZER, new StackDenylist(null));

	private readonly DataflowRule _propagationRule = new PropagatorRule(new CommonRuleDetails("System.String Ganss.XSS.HtmlSanitizer.Sanitize(System.String,System.String,AngleSharp.IMarkupFormatter)", useFullSignature: true, "", isExcluded: false, enableReferenceTracking: false, null, null, null), Sources, Target, TagCommand.KEEP, new StackDenylist(null), OperationType.None);

	public HtmlSanitizer7Callback(IHtmlSanitizer7Reflector sanitizerReflector, NormalTraceLookup traceLookup, IPropagationTraceBuilder traceBuilder, SanitizerTraceMapUpdater sanitizerTraceMapUpdater)
	{
		_sanitizerReflector = sanitizerReflector;
		_traceLookup = traceLookup;
		_traceBuilder = traceBuilder;
		_sanitizerTraceMapUpdater = sanitizerTraceMapUpdater;
	}

	public void Execute(ref DataflowContext context)
	{
		object thisObject = context.ThisObject;
		if (thisObject == null)
		{
			return;
		}
		// These early returns mean nothing is tracked for a call with no instance, a non-string or
		// empty first argument, or a non-string or empty result.
		if (!(context.ParamArray[0] is string source))
		{
			return;
		}
		if (string.IsNullOrEmpty(source))
		{
			return;
		}
		if (!(context.ReturnObject is string))
		{
			return;
		}
		if (string.IsNullOrEmpty((string)context.ReturnObject))
		{
			return;
		}
		TrackingContext previousTraces = _traceLookup.GetPreviousTraces(ref context, Sources);
		// If the lookup finds nothing, or finds no trace on parameter 0, the result stays
		// untracked because there is no earlier trace to carry forward.
		if (previousTraces == null || !previousTraces.IsParameterTracked(0))
		{
			return;
		}
		AssessTrace assessTrace;
		// With a custom configuration the output is not marked HtmlEncoded, and the trace is built
		// under the KEEP propagation rule instead.
		if (_sanitizerReflector.IsSanitizerUsingDefaultConfiguration(thisObject))
		{
			assessTrace = _traceBuilder.Create(_sanitizerRule, ref context, previousTraces, _sanitizerTagCommand);
		}
		else
		{
			Logger.Trace(() => "HtmlSanitizer.Sanitize is NOT using default configuration. Security of HtmlSanitizer cannot be determined. Sanitize was called on '" + source + "' which will NOT be treated as sanitized.");
			assessTrace = _traceBuilder.Create(_propagationRule, ref context, previousTraces, _keepTagCommand);
		}
		// The builder may return null; only a built trace is written, keyed by the returned
		// string, through the sanitizer map updater.
		if (assessTrace != null)
		{
			TraceUpdatePlan plan = new TraceUpdatePlan(context.ReturnObject, assessTrace);
			_sanitizerTraceMapUpdater.UpdateTraceMap(plan);
		}
	}
}
