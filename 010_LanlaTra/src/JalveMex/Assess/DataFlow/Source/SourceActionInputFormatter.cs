/*
 * Creates sources from the model that an input formatter produced. Execute reads the object at the
 * rule's target, and InputFormatterCompleted inspects it through InputFormatterResultAccessor.
 * Only a fully bound result with a set, non-null, non-primitive model reaches the source strategy.
 * The strategy receives a new DataFlowContext with the model in the first position.
 */
using System;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Source.Creation.Strategies;
using JalveMex.Reflection;

namespace JalveMex.Assess.DataFlow.Source
{
    public class SourceActionInputFormatter : IDataFlowAction
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("SourceActionInputFormatter");

        private readonly SourceRule _rule;
        private readonly ISourceStrategy _sourceCreator;

        public SourceActionInputFormatter(SourceRule sourceRule, ISourceStrategy sourceCreator)
        {
            _rule = sourceRule;
            _sourceCreator = sourceCreator;
        }
        public void Execute(ref DataFlowContext context)
        {
            var result = context.GetSpecifiedObject(_rule.Target);
            InputFormatterCompleted(result, context);
        }

        /// <summary>
        /// Unpacks the caller's context into its this object, arguments and metadata for the public
        /// overload.
        /// </summary>
        private void InputFormatterCompleted(object result, object context)
        {
            var dfContext = (DataFlowContext)context;
            InputFormatterCompleted(result, dfContext.ThisObject, dfContext.ParamArray, dfContext.Metadata);
        }

        public void InputFormatterCompleted(object result, object thisObject, object[] paramArray, object metadata)
        {
            var resultAccessor = new InputFormatterResultAccessor(result);

            if (resultAccessor.IsFullyBound)
            {
                if (!resultAccessor.IsModelSet)
                {
                    Logger.Trace("Model was not set.");
                    return;
                }

                var model = resultAccessor.Model;

                if (model == null)
                {
                    Logger.Trace("Model was null.");
                    return;
                }

                var modelType = model.GetType();

                // IsPrimitive is false for string and decimal, so models of those types go on to
                // source creation.
                if (modelType.IsPrimitive)
                {
                    Logger.Trace(() => $"Model type '{modelType}' was primitive.");
                    return;
                }

                Logger.Trace(() => $"Input model: {model}. Input model type: '{modelType}'.");

                // The model takes the first position; the original this object, arguments and
                // metadata are carried over unchanged.
                var dataFlowContext = new DataFlowContext(model, thisObject, paramArray, metadata);

                _sourceCreator.Execute(_rule, ref dataFlowContext, model);
            }
            else
            {
                // result may be null here, in which case the warning shows an empty type name.
                Logger.Warn("Failed to bind to type '" + result?.GetType().FullName + "'.");
            }
        }
    }
}
