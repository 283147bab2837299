/*
 * Turns each key and value of a submitted form into source events for data flow tracking. For each
 * non-empty key it first builds a key event. When a current request exists, it then records the
 * key's joined values on it, and it builds one event per value. Both kinds of event name the key
 * as their input origin and go to AssessContextInserter, keyed by the string they describe. One
 * DataFlowContext, wrapping the form, is reused for every key and value.
 */
using System;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess.DataFlow.Source.Creation;
using Microsoft.AspNetCore.Http;
using NLog;

namespace JalveMex.Assess.DataFlow.Source
{
    public class FormCollectionProcessor
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("FormCollectionProcessor");

        private readonly IRequestContext _requestContext;
        private readonly SourceEventBuilder _eventBuilder;
        private readonly AssessContextInserter _assessContextInserter;

        /// <summary>
        /// Both static rules describe the form indexer's signature, target the return value (R) and
        /// tag the data CROSS_SITE. They differ only in name and origin type, PARAMETER_KEY versus
        /// PARAMETER.
        /// </summary>
        private static readonly SourceRule _keySourceRule = new SourceRule("AspNetCoreFormKeys",
            new CommonRuleDetails("System.String Microsoft.AspNetCore.Http.HttpRequest.Form.Keys.get_Item(System.String[])",
                true, "", false, false),
            new[] { "CROSS_SITE" },
            new StackDenylist(null),
            DataPointer.CreateTarget("R"),
            false,
            DalteNo.TeamServerMessages.Finding.Event.InputOriginSourceType.PARAMETER_KEY,
            null,
            OperationType.None);

        private static readonly SourceRule _valueSourceRule = new SourceRule("AspNetCoreFormValues",
            new CommonRuleDetails("System.String Microsoft.AspNetCore.Http.HttpRequest.Form.get_Item(System.String[])",
                true, "", false, false),
            new[] { "CROSS_SITE" },
            new StackDenylist(null),
            DataPointer.CreateTarget("R"),
            false,
            DalteNo.TeamServerMessages.Finding.Event.InputOriginSourceType.PARAMETER,
            null,
            OperationType.None);

        public FormCollectionProcessor(IRequestContext requestContext,
            SourceEventBuilder eventBuilder,
            AssessContextInserter assessContextInserter)
        {
            _requestContext = requestContext;
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
        }

        public void Process(IFormCollection form)
        {
            var dataFlowContext = new DataFlowContext(null, form, null, null);
            foreach (var formKey in form.Keys)
            {
                // Null or empty keys produce no events and no recorded parameters.
                if (string.IsNullOrEmpty(formKey))
                {
                    continue;
                }
                // ParamArray holds one string array containing the key, which matches the String[]
                // parameter in the rule signatures. It stays set while that key's values are
                // processed, so value events carry the key as their argument.
                dataFlowContext.ParamArray = new object[] { new[] { formKey } };
                dataFlowContext.ReturnObject = formKey;
                var formKeySource = _eventBuilder.BuildForStringTarget(_keySourceRule, formKey, ref dataFlowContext);
                // A null result from the builder means no event was made, and nothing is added.
                if (formKeySource != null)
                {
                    formKeySource.InputOriginSourceName = formKey;
                    _assessContextInserter.AddSource(formKey, formKeySource);
                }

                if (form.TryGetValue(formKey, out var formValues))
                {
                    // Without a current request, parameters are not recorded, but value events are
                    // still built.
                    if (_requestContext?.Current != null)
                    {
                        Logger.Trace(() => $"{nameof(Process)} adding request parameter {formKey} / {formValues}");
                        // The explicit cast joins multiple values with commas, so values a and b
                        // are recorded as a,b under the key.
                        _requestContext.Current.AddParameters(formKey, (string)formValues);
                    }

                    // Each value gets its own event, so in the example above two value sources are
                    // added, one for a and one for b.
                    foreach (var formValue in formValues)
                    {
                        dataFlowContext.ReturnObject = formValue;
                        var formValueSource = _eventBuilder.BuildForStringTarget(_valueSourceRule, formValue, ref dataFlowContext);
                        if (formValueSource != null)
                        {
                            formValueSource.InputOriginSourceName = formKey;
                            _assessContextInserter.AddSource(formValue, formValueSource);
                        }
                    }
                }

            }
        }
    }
}
