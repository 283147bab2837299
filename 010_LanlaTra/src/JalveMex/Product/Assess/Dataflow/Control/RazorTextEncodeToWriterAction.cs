using System;
using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Propagation;
using LanlaTra.Product.Assess.Dataflow.Propagation.Creators;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using static DalteNo.Policy.Dataflow.EventTag;

using CreationPreconditions = LanlaTra.Product.Assess.Dataflow.Propagation.CreationPreconditions;
using LookupPreconditions = LanlaTra.Product.Assess.Dataflow.Propagation.LookupPreconditions;
using Lookups = LanlaTra.Product.Assess.Dataflow.Propagation.Lookups;
using TraceMapUpdates = LanlaTra.Product.Assess.Dataflow.Propagation.TraceMapUpdates;
using UpdatePreconditions = LanlaTra.Product.Assess.Dataflow.Propagation.UpdatePreconditions;

namespace JalveMex.Product.Assess.Dataflow.Control
{
	/// <summary>
	/// This action that dynamically creates, stores and executes control rule
	/// handlers for each encoder type that it encounters.
	/// </summary>
	public class RazorTextEncodeToWriterAction : IDataflowAction
	{
		private readonly ConcurrentDictionary<Type, IDataflowAction>
			_encoderHandlerCache = new ConcurrentDictionary<Type, IDataflowAction>();
		private readonly CallbackMethodRule _callbackRule;
		private readonly IThreadDataContainer _threadDataContainer;
		private readonly IPropagationTraceBuilder _traceBuilder;

		/// <summary>
		/// Create a new instance of <see cref="RazorTextEncodeToWriterAction"/>
		/// </summary>
		/// <param name="callbackRule">The callback rule using which we will create the control rule.</param>
		/// <param name="threadDataContainer">The thread data container where we store state information.</param>
		/// <param name="traceBuilder">The trace builder that we will use to create traces.</param>
		public RazorTextEncodeToWriterAction(CallbackMethodRule callbackRule, IThreadDataContainer threadDataContainer, IPropagationTraceBuilder traceBuilder)
		{
			_callbackRule = callbackRule;
			_threadDataContainer = threadDataContainer;
			_traceBuilder = traceBuilder;
		}

		/// <summary>
		/// Executes the appropriate control action for the encoder whose method was patched.
		/// </summary>
		/// <param name="context">Context provided by the patch attribute.</param>
		public void Execute(ref DataflowContext context)
		{
			// Without a receiver there is no encoder type to pick a handler, so the call is
			// ignored.
			var type = context.ThisObject?.GetType();
			if (type is null) return;
			// Each encoder type gets its own handler built once and reused for later calls.
			var handler = _encoderHandlerCache
				.GetOrAdd(type, CreateHandlerForEncoderType);
			handler.Execute(ref context);
		}

		/// <summary>
		/// Constructs a control action for the given encoder type, stores it in
		/// a concurrent dictionary and returns it. The generated tag will depend
		/// on the type of the encoder.
		/// </summary>
		/// <param name="encoderType">The type for the control action.</param>
		/// <returns>The created handler.</returns>
		private IDataflowAction CreateHandlerForEncoderType(Type encoderType)
		{
			var tag = DalteNo.Policy.Dataflow.EventTag.Untrusted;
			// The same exclusions as the text encoder action apply: test and null encoders are
			// left untrusted.
			if (encoderType.IsSubclassOf(typeof(JavaScriptEncoder))
				&& encoderType.Name != "JavaScriptTestEncoder")
				tag = JavascriptEncoded;
			else if (encoderType.IsSubclassOf(typeof(HtmlEncoder))
				&& encoderType.Name != "HtmlTestEncoder"
				&& encoderType.Name != "NullHtmlEncoder")
				tag = HtmlEncoded;
			else if (encoderType.IsSubclassOf(typeof(UrlEncoder))
				&& encoderType.Name != "UrlTestEncoder")
				tag = UrlEncoded;
			// Non-encoding types map to the shared no-op action, so they never produce a sanitizer
			// trace.
			if (tag == Untrusted) return DoNothingAction.Shared;

			var controlRule = MakeControlRule(encoderType, tag);
			// The tag command uses the rule's own target, sources and single tag.
			var tagCommand = new SanitizerTagCommand(controlRule.Sources, controlRule.Target, controlRule.Tags);
			var action = new PropagatorAction(
					controlRule,
					RuleActionMapUtil.BuildSelectTargetFunction(controlRule.Target),
					new LookupPreconditions.IgnoreNullTargetCondition(),
					new Lookups.NormalTraceLookup(_threadDataContainer),
					new CreationPreconditions.EventLimitReached(),
					new CopyStringTargetTraceCreator(new NormalTraceCreator(controlRule, tagCommand, _traceBuilder)),
					new UpdatePreconditions.AlwaysUpdatePrecondition(),
					new TraceMapUpdates.SinglePropagatorTraceMapUpdater(_threadDataContainer)
					, _threadDataContainer
				);

			return action;
		}

		/// <summary>
		/// Constructs a control rule given the passed parameters.
		/// </summary>
		/// <param name="encoderType">The control action target subtype.</param>
		/// <param name="tag">The tag to use for this action.</param>
		/// <returns>The newly constructed control rule.</returns>
		private ControlRule MakeControlRule(Type encoderType, DalteNo.Policy.Dataflow.EventTag tag)
		{
			// The concrete encoder type replaces the generic encoder name in the signature carried
			// by the rule.
			var details = new CommonRuleDetails(
				_callbackRule.MethodSignature
					.Replace(
						"System.Text.Encodings.Web.TextEncoder"
						, encoderType.FullName),
				true,
				_callbackRule.Transform,
				true,
				_callbackRule.CopyReturn, null, null, null);
			// The name prefix differs from the text encoder action, so writer rules are told apart
			// by name while the tag suffix is shared.
			return new ControlRule(
				$"RazorTextEncodeToWriter_{tag}",
				details,
				new[] { tag },
				_callbackRule.Target,
				_callbackRule.Sources,
				TagCommand.CONTROL_SANITIZER,
				new StackDenylist(null));
		}
	}

}
