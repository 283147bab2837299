/*
 * Treats a model produced by an input formatter as a new taint source. Execute picks the formatter
 * result named by the rule's target and unpacks the call context. The public overload then reads
 * the result through an accessor. It passes the model to the source strategy in a fresh context
 * only if binding fully succeeded, a model was set, and the model is non-null and not primitive.
 */
using System;

using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Source.Creation.Strategies;
using JalveMex.Reflection;

using NLog;

namespace JalveMex.Product.Assess.DataFlow.Source
{
    public class SourceActionInputFormatter : IDataFlowAction
    {
        private readonly SourceRule _rule;
        private readonly ISourceStrategy _sourceStrategy;

        public SourceActionInputFormatter(SourceRule sourceRule, ISourceStrategy sourceCreator)
        {
            _rule = sourceRule;
            _sourceStrategy = sourceCreator;
        }

        /// <see cref="InputFormatterCompleted"/>
        public void Execute(ref DataFlowContext context)
        {
            // _rule.Target selects which object of the call (for example the return value) holds
            // the formatter result.
            var result = context.GetSpecifiedObject(_rule.Target);
            InputFormatterCompleted(result, context);
        }

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(SourceActionInputFormatter));

        /// <summary>
        /// Based on the InputFormatterResult semantics we can guarantee that model is the only
        /// source of taint in the result so we copy that out and treat it like a newly created source.
        /// </summary>
        private void InputFormatterCompleted(object result, object context)
        {
            // The context argument must be a DataFlowContext. Its ThisObject, ParamArray and
            // Metadata are carried over unchanged.
            var DataFlowContext = (DataFlowContext) context; InputFormatterCompleted(result, DataFlowContext.ThisObject, DataFlowContext.ParamArray, DataFlowContext.Metadata);
        }

        public void InputFormatterCompleted(object result, object thisObject, object[] paramArray, object metadata)
        {
            var inputFormatterResults = new InputFormatterResultAccessor(result);

            // An unbound result logs a warning with its type name, which is empty when result is
            // null. A bound result without a model only logs at trace level.
            if (inputFormatterResults.IsFullyBound)
            {
                if (inputFormatterResults.IsModelSet)
                {
                    var model = inputFormatterResults.Model;

                    if (model ==null)
                    {
                        Logger.Trace("Model was null.");
                        return;
                    }

                    var modelType = model.GetType();

                    // IsPrimitive is true for types such as int, bool and double. String and
                    // decimal are not primitive, so those models reach the strategy.
                    if (modelType.IsPrimitive)
                    {
                        Logger.Trace(() => $"Model type '{modelType}' was primitive.");
                        return;
                    }

                    Logger.Trace(() => $"Input model: {model}. Input model type: '{modelType}'.");
                    // The model is the first constructor argument of the new context, alongside
                    // the original instance, arguments and metadata. It is also passed separately
                    // as the source object.
                    var dataFlowContext = new DataFlowContext(model, thisObject, paramArray, metadata);
                    _sourceStrategy.Execute(_rule, ref dataFlowContext, model);
                }
                else
                    Logger.Trace("Model was not set.");
            }
            else
                Logger.Warn($"Failed to bind to type '{result?.GetType().FullName}'.");
        }
    }
}
