/*
 * Handles a finished HtmlSanitizer.Sanitize call by deciding how the tracking of its string
 * argument carries over to the result. Execute first checks that the instance, the input and the
 * output are usable and that the input is tracked. It then asks the reflector whether the
 * sanitizer still has its default allow-lists. If it does, the trace is built from the control
 * rule, which tags the result as HTML-encoded; otherwise a propagator rule carries the input's
 * tags over unchanged. The resulting trace is handed to the updater together with the returned
 * string.
 */
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.Dataflow.Propagation.Creators;
using LanlaTra.Product.Assess.Dataflow.Propagation.Lookups;
using LanlaTra.Product.Assess.Dataflow.Propagation.TraceMapUpdates;
using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using NLog;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using PropagatorRule = LanlaTra.Instrumentation.Policy.Dataflow.PropagatorRule;
using ControlRule = LanlaTra.Instrumentation.Policy.Dataflow.ControlRule;
using LanlaTra.Model.Trace;
using DataPointerType = LanlaTra.Instrumentation.DataPointerType;
using OperationType = LanlaTra.Instrumentation.Policy.Dataflow.OperationType;

namespace LanlaTra.Product.Assess.Dataflow.Control
{
	/// <summary>
	/// Called when HtmlSanitizer's Sanitize method is called.
	/// </summary>
	public class HtmlSanitizerCallback : IDataflowAction
	{
		/// <summary>
		/// CallBackRuleName is a const, so its value is already available here even though it is
		/// declared below.
		/// </summary>
		private static readonly ILogger Logger = NLogManager.CreateLogger(CallBackRuleName);

		public const string CallBackRuleName = "HtmlSanitizerCallback";
		private readonly IHtmlSanitizerReflector _sanitizerReflector;
		private readonly NormalTraceLookup _traceLookup;
		private readonly IPropagationTraceBuilder _traceBuilder;
		private readonly SanitizerTraceMapUpdater _sanitizerTraceMapUpdater;

		// Rule to be used when the sanitizer is being used and has default configuration.
		private const string MethodSignature = "System.String Ganss.XSS.HtmlSanitizer.Sanitize(System.String,System.String,AngleSharp.IMarkupFormatter)";
		/// <summary>
		/// Points at parameter 0 of Sanitize, the input HTML. Both rules and both tag commands
		/// share it.
		/// </summary>
		private static readonly DataPointer[] Sources = new[] { new DataPointer("source", DataPointerType.Parameter, 0) };
		private static readonly DataPointer Target = new DataPointer("target", DataPointerType.Return);
		private readonly SanitizerTagCommand _sanitizerTagCommand = new SanitizerTagCommand(Sources, new DataPointer("target", DataPointerType.Return), new[] { EventTag.HtmlEncoded });
		
		// Rule to use when the sinks is being used when its not using default configuration.
		
		private readonly KeepTagCommand _keepTagCommand = new KeepTagCommand(Sources);

		/// <summary>
		/// Used together with _sanitizerTagCommand when the configuration is the default one; both
		/// carry the HtmlEncoded tag.
		/// </summary>
		private readonly DataflowRule _sanitizerRule = new ControlRule("html-sanitize", new CommonRuleDetails(MethodSignature, true, "", false, false, null, null, null), new[] { EventTag.HtmlEncoded }, Target, Sources, LanlaTra.Instrumentation.Policy.Dataflow.TagCommand.CONTROL_SANITIZER, new StackDenylist(null));
		
		/// <summary>
		/// This is the fallback rule, using the KEEP command. Its tag command is given no tags, so
		/// the output is tracked just like the input.
		/// </summary>
		private readonly DataflowRule _propagationRule = new PropagatorRule(new CommonRuleDetails(MethodSignature, true, "", false, false, null, null, null), Sources, Target, LanlaTra.Instrumentation.Policy.Dataflow.TagCommand.KEEP, new StackDenylist(null), OperationType.None);

		public HtmlSanitizerCallback(IHtmlSanitizerReflector sanitizerReflector, NormalTraceLookup traceLookup, IPropagationTraceBuilder traceBuilder, SanitizerTraceMapUpdater sanitizerTraceMapUpdater)
		{
			_sanitizerReflector = sanitizerReflector;
			_traceLookup = traceLookup;
			_traceBuilder = traceBuilder;
			_sanitizerTraceMapUpdater = sanitizerTraceMapUpdater;
		}

		public void Execute(ref DataflowContext context)
		{
			var thisObject = context.ThisObject;
			if (thisObject == null)
			{
				return;
			}

			// A null, non-string or empty input or output ends the call without touching any
			// trace.
			if (!(context.ParamArray[0] is string source))
			{
				return;
			}
			if (string.IsNullOrEmpty(source))
			{
				return;
			}

			if (!(context.ReturnObject is string target))
			{
				return;
			}
			if (string.IsNullOrEmpty(target))
			{
				return;
			}

			// Only an input whose parameter 0 is tracked has anything to carry over to the output.
			var validatedTrace = _traceLookup.GetPreviousTraces(ref context, Sources);
			if (validatedTrace == null || !validatedTrace.IsParameterTracked(0))
			{
				return;
			}

			AssessTrace trace;
			// The reflector also answers true when it could not read the sanitizer's allow-list
			// properties, so such sanitizer types take the sanitizer path.
			if (_sanitizerReflector.IsSanitizerUsingDefaultConfiguration(thisObject))
			{
				trace = _traceBuilder.Create(_sanitizerRule, ref context, validatedTrace, _sanitizerTagCommand);
			}
			else
			{
				Logger.Trace(() => "HtmlSanitizer.Sanitize is NOT using default configuration. Security of HtmlSanitizer cannot be determined. Sanitize was called on '"+source+"' which will NOT be treated as sanitized.");
				trace = _traceBuilder.Create(_propagationRule, ref context, validatedTrace, _keepTagCommand);
			}
			// The builder may return no trace, and in that case nothing is recorded.
			if (trace == null)
			{
				return;
			}

			// The plan pairs the returned string with the new trace for the updater to record.
			var updatePlan = new TraceUpdatePlan(context.ReturnObject, trace);
			_sanitizerTraceMapUpdater.UpdateTraceMap(updatePlan);
		}
	}
}
