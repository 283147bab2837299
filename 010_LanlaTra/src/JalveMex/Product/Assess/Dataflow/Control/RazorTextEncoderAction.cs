using System;
using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Control;
using static DalteNo.Policy.Dataflow.EventTag;
using DalteNo.Policy.Dataflow;
using ControlRule = LanlaTra.Instrumentation.Policy.Dataflow.ControlRule;
using TagCommand = LanlaTra.Instrumentation.Policy.Dataflow.TagCommand;

namespace JalveMex.Product.Assess.Dataflow.Control
{
	/// <summary>
	/// This action that dynamically creates, stores and executes control rule
	/// handlers for each encoder type that it encounters.
	/// </summary>
	public class RazorTextEncoderAction : IDataflowAction
	{
		private readonly ConcurrentDictionary<Type, IDataflowAction>
			_encoderHandlerCache = new ConcurrentDictionary<Type, IDataflowAction>();
		private readonly ControlActionFactory _controlActionFactory;
		private readonly CallbackMethodRule _callbackRule;

		/// <summary>
		/// Create a new instance of <see cref="RazorTextEncoderAction"/>
		/// </summary>
		/// <param name="controlActionFactory">The control action factory we will use to
		/// create control action handlers for the encoder types that we encounter.</param>
		/// <param name="callbackRule">The callback rule contains all of the information
		/// needed to create the control action for each encoder.</param>
		public RazorTextEncoderAction(ControlActionFactory controlActionFactory, CallbackMethodRule callbackRule)
		{
			_controlActionFactory = controlActionFactory;
			_callbackRule = callbackRule;
		}

		/// <summary>
		/// Executes the appropriate control action for the encoder whose method was patched.
		/// </summary>
		/// <param name="context">Context provided by the patch attribute.</param>
		public void Execute(ref DataflowContext context)
		{
			// A static call or null receiver has no encoder type to key on and does nothing.
			var type = context.ThisObject?.GetType();
			if (type is null) return;
			// GetOrAdd may run the factory more than once under contention; only one handler is
			// kept per encoder type.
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
			var tag = EventTag.Untrusted;
			// Test encoders and the null HTML encoder do not really encode, so they keep the
			// untrusted tag and get no control action.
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
			// Types that are not a recognised real encoder share one no-op action, cached like any
			// other.
			if (tag == Untrusted) return DoNothingAction.Shared;
			var controlRule = MakeControlRule(encoderType, tag);
			return _controlActionFactory
				.Create(controlRule);
		}

		/// <summary>
		/// Constructs a control rule given the passed parameters.
		/// </summary>
		/// <param name="encoderType">The control action target subtype.</param>
		/// <param name="tag">The tag to use for this action.</param>
		/// <returns>The newly constructed control rule.</returns>
		private ControlRule MakeControlRule(Type encoderType, EventTag tag)
		{
			// The generic encoder name in the callback signature is swapped for the concrete type,
			// so the rule describes the actual encoder subclass.
			var details = new CommonRuleDetails(
				_callbackRule.MethodSignature
					.Replace(
						"System.Text.Encodings.Web.TextEncoder"
						, encoderType.FullName),
				true,
				_callbackRule.Transform,
				true,
				_callbackRule.CopyReturn, null, null, null);
			// The rule name only includes the tag, so every encoder type with the same tag shares
			// a rule name.
			return new ControlRule(
				$"RazorTextEncoders_{tag}",
				details,
				new []{tag},
				_callbackRule.Target,
				_callbackRule.Sources,
				TagCommand.CONTROL_SANITIZER,
				new StackDenylist(null));
		}
	}

}
