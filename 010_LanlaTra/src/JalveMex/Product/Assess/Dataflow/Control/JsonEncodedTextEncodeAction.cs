using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Encodings.Web;
using DalteNo.Logs;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Propagation;
using LanlaTra.Product.Assess.Dataflow.Propagation.Creators;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Model.Trace;
using DalteNo.Policy.Dataflow;

using CreationPreconditions = LanlaTra.Product.Assess.Dataflow.Propagation.CreationPreconditions;
using LookupPreconditions = LanlaTra.Product.Assess.Dataflow.Propagation.LookupPreconditions;
using Lookups = LanlaTra.Product.Assess.Dataflow.Propagation.Lookups;
using TraceMapUpdates = LanlaTra.Product.Assess.Dataflow.Propagation.TraceMapUpdates;
using UpdatePreconditions = LanlaTra.Product.Assess.Dataflow.Propagation.UpdatePreconditions;

using NLog;
using ControlRule = LanlaTra.Instrumentation.Policy.Dataflow.ControlRule;

namespace JalveMex.Product.Assess.Dataflow.Control
{
	/// <summary>
	/// Handles the JavaScript/UrlEncoder JsonEncodedText.Encode.
	/// </summary>
	public class JsonEncodedTextEncodeAction : IDataflowAction
	{
		private readonly PropagatorAction _action;
		/// <summary>
		/// One field lookup per result type is cached, including a null result, so reflection and
		/// the warning run once per type.
		/// </summary>
		private readonly ConcurrentDictionary<Type, FieldInfo> _fieldInfoCache = new ConcurrentDictionary<Type, FieldInfo>();
		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(JsonEncodedTextEncodeAction));

		/// <summary>
		/// Creates a new instance of <see cref="JsonEncodedTextEncodeAction"/>.
		/// </summary>
		/// <param name="controlRule">The control rule specifying the action, sources, and target.</param>
		/// <param name="threadDataContainer">The thread data container.</param>
		/// <param name="traceBuilder">The trace builder used to create traces.</param>
		public JsonEncodedTextEncodeAction(ControlRule controlRule, IThreadDataContainer threadDataContainer, IPropagationTraceBuilder traceBuilder)
		{
			// Both commands sanitize the same sources, but the unsafe one adds no tags, so an
			// unsafe encoder propagates the trace without marking it encoded.
			var tagCommand = new UnsafeJsonEncodedTextEncodeTagCommand(
				new SanitizerTagCommand(controlRule.Sources, SelectTargetDelegate, controlRule.Tags),
				new SanitizerTagCommand(controlRule.Sources, SelectTargetDelegate, Array.Empty<EventTag>()));

			// The same target selector feeds both the propagator and the tag commands, so both
			// read the private value of the returned encoded text.
			_action = new PropagatorAction(controlRule, SelectTargetDelegate, new LookupPreconditions.IgnoreNullTargetCondition(), new Lookups.NormalTraceLookup(threadDataContainer), new CreationPreconditions.EventLimitReached(), new NormalTraceCreator(controlRule, tagCommand, traceBuilder), new UpdatePreconditions.AlwaysUpdatePrecondition(), new TraceMapUpdates.SinglePropagatorTraceMapUpdater(threadDataContainer), threadDataContainer);
		}

		/// <summary>
		/// Executes the JavaScript/UrlEncoder JsonEncodedText.Encode logic.
		/// </summary>
		/// <param name="context">The dataflow context.</param>
		public void Execute(ref DataflowContext context)
		{
			_action.Execute(ref context);
		}

		/// <summary>
		/// Selects the return object and the source referenced by it's field.
		/// </summary>
		/// <param name="context">The dataflow context.</param>
		/// <returns>The source's source.</returns>
		private object SelectTargetDelegate(ref DataflowContext context)
		{
			var encodedTextObject = context.ReturnObject;
			var type = encodedTextObject?.GetType();
			// A null return or a type without the private field yields null, which the null-target
			// precondition then ignores.
			if (type != null && _fieldInfoCache.GetOrAdd(type, GetValueField) is FieldInfo value)
			{
				return value.GetValue(encodedTextObject);
			}
			return null;
		}

		/// <summary>
		/// Gets the _value field info if able.
		/// </summary>
		/// <param name="x">The source's type.</param>
		/// <returns>The FieldInfo or null.</returns>
		private static FieldInfo GetValueField(Type x)
		{
			// This reads a private field by name; if the field is absent the target is always null
			// and no propagation happens for that type.
			var value = x.GetField("_value", BindingFlags.NonPublic | BindingFlags.Instance);
			if (value == null) {
				Logger.Warn($"Unable to access the private field '_value' on type '{x.FullName}'. This may introduce false negitives.");
			}
			return value;
		}

		/// <summary>
		/// A quasi tag command that replaced the tag command that will use the safe tag command only if the encoder
		/// does not contain the UnsafeRelaxed encoder.
		/// </summary>
		private class UnsafeJsonEncodedTextEncodeTagCommand : ITagCommand
		{
			private readonly ITagCommand _safeTagCommand;
			private readonly ITagCommand _unsafeTagCommand;

			/// <summary>
			/// Creates a new instance of <see cref="UnsafeJsonEncodedTextEncodeTagCommand"/>
			/// whose behavior is controlled by the encoder passed into the Encode method.
			/// </summary>
			/// <param name="safeTagCommand">The main tag command.</param>
			/// <param name="unsafeTagCommand">The tag command that used when the encoder is NOT safe.</param>
			public UnsafeJsonEncodedTextEncodeTagCommand(ITagCommand safeTagCommand, ITagCommand unsafeTagCommand)
			{
				_safeTagCommand = safeTagCommand;
				_unsafeTagCommand = unsafeTagCommand;
			}

			/// <summary>
			/// Acts as a tag command
			/// </summary>
			/// <param name="context">The dataflow context.</param>
			/// <param name="tracking">The tracking context.</param>
			/// <returns>The tag ranges if the action mutates the value in any way.</returns>
			public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
			{
				return GetTagCommand(ref context).Execute(ref context, tracking);
			}

			/// <summary>
			/// Gets the proper tag command depending on the code parameters.
			/// </summary>
			/// <param name="context">The context.</param>
			/// <returns>The <see cref="ITagCommand"/> that should be used.</returns>
			private ITagCommand GetTagCommand(ref DataflowContext context)
			{
				// Only the two-argument call carries an encoder; any other arity is treated as the
				// safe default.
				if (context.ParamArray.Length == 2)
				{
					var encoder = context.ParamArray[1];
					if (encoder != null)
					{
						// The relaxed encoder type is matched by full name because it is not
						// public and cannot be named with typeof.
						if (encoder.GetType().FullName == "System.Text.Encodings.Web.UnsafeRelaxedJavaScriptEncoder")
						{
							Logger.Trace(() => $"JsonEncodedText.Encode is using the encoder '{encoder.GetType().FullName}' which is considered unsafe. Assuming no encoding is occurring.");
							return _unsafeTagCommand;
						}
						// The shared relaxed escaping instance is compared by reference, covering
						// it even when the type name check does not match.
						if (encoder == (object)JavaScriptEncoder.UnsafeRelaxedJsonEscaping)
						{
							Logger.Trace("JsonEncodedText.Encode is using 'JavaScriptEncoder.UnsafeRelaxedJsonEscaping' which is considered unsafe. Assuming no encoding is occurring.");
							return _unsafeTagCommand;
						}
					}
				}
				// A null encoder also falls through here, so it is treated as the safe default.
				return _safeTagCommand;
			}
		}
	}
}
