using System;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Source.Creation.Strategies;
using JalveMex.Reflection;
using NLog;

namespace JalveMex.Product.Assess.Dataflow.Source
{
	/// <summary>
	/// An action that will execute to obtain the return value
	/// of a method when the targeted return type is a signalR
	/// input formatter.
	/// </summary>
	public class SourceActionInputFormatter : IDataflowAction
	{
		private readonly SourceRule _rule;
		private readonly ISourceStrategy _sourceStrategy;
		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(SourceActionInputFormatter));

		/// <summary>
		/// Create a new instance of <see cref="SourceActionInputFormatter"/>
		/// </summary>
		/// <param name="sourceRule">The source rule specifying what to do</param>
		/// <param name="sourceCreator">The creator with which to create the trace</param>
		public SourceActionInputFormatter(SourceRule sourceRule,
			ISourceStrategy sourceCreator)
		{
			_rule = sourceRule;
			_sourceStrategy = sourceCreator;
		}

		/// <summary>
		/// Executes the action producing the desired source action
		/// </summary>
		/// <param name="context">The dataflow context for the given
		/// operation.</param>
		public void Execute(ref DataflowContext context)
		{
			// The target object is resolved through the rule, so which value counts as the
			// formatter result depends on the rule's target, not on the method's return alone.
			var result = context.GetSpecifiedObject(_rule.Target);
			InputFormatterCompleted(result, context);
		}

		/// <summary>
		/// Handles the output of the input formatter deserialization.
		/// </summary>
		/// <param name="result">Object that we are looking for.</param>
		/// <param name="context">Context available when the patched method was called.</param>
		private void InputFormatterCompleted(object result, object context)
		{
			DataflowContext ctx = (DataflowContext)context;
			InputFormatterCompleted (result, ctx.ThisObject, ctx.ParamArray, ctx.Metadata);
		}

		/// <summary>
		/// Handles the output of the input formatter deserialization.
		/// </summary>
		/// <param name="result">Object that we are looking for.</param>
		/// <param name="thisObject">the "this" object</param>
		/// <param name="paramArray">The parameters of the patched method.</param>
		/// <param name="metadata">The metadata of the patched method.</param>
		public void InputFormatterCompleted(object result, object thisObject, object[] paramArray, object metadata)
		{
			var inputFormatterResultAccessor = new InputFormatterResultAccessor(result);
			// A result that is not fully bound is only logged as a warning and never becomes a
			// source.
			if (inputFormatterResultAccessor.IsFullyBound)
			{
				if (!inputFormatterResultAccessor.IsModelSet)
				{
					Logger.Trace("Model was not set.");
					return;
				}
				var model = inputFormatterResultAccessor.Model;
				if (model == null)
				{
					Logger.Trace("Model was null.");
					return;
				}
				var modelType = model.GetType();
				// Primitive models carry no fields or strings to trace, so they are skipped; a
				// string model is not primitive and still reaches the strategy.
				if (modelType.IsPrimitive)
				{
					Logger.Trace(() => $"Model type '{modelType}' was primitive.");
					return;
				}
				Logger.Trace(() => $"Input model: {model}. Input model type: '{modelType}'.");
				// A fresh context is built with the model as its first value so the strategy sees
				// the deserialized model rather than the formatter result.
				DataflowContext context = new DataflowContext(model, thisObject, paramArray, metadata);
				_sourceStrategy.Execute(_rule, ref context, model);
				return;
			}
			// Null-conditional access keeps the warning from throwing when the result itself is
			// null.
			Logger.Warn($"Failed to bind to type '{result?.GetType().FullName}'.");
		}
	}
}
