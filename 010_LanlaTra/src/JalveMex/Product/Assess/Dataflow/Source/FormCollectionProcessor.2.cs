/*
 * Turns the keys and values of a posted form collection into dataflow source events, tagged for
 * XSS, and records each key's values as request parameters. Process walks the keys in order; for
 * each non-empty key it may build an event with the key rule and register it under the key string,
 * then it does the same for every value with the value rule. One DataFlowContext is shared across
 * the whole walk and only some of its fields are changed per item.
 */
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Source.Creation;
using Microsoft.AspNetCore.Http;
using NLog;

namespace JalveMex.Product.Assess.DataFlow.Source
{
    /// <summary>
    /// Processes all items in request.Form and generates events as approriate.
    /// </summary>
    public class FormCollectionProcessor
    {
        private static readonly ILogger Logger = Common.Logs.NLogManager.CreateLogger(nameof(FormCollectionProcessor));
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly SourceEventBuilder _eventBuilder;
        private readonly IAssessContextInserter _assessContextInserter;

        /// <summary>
        /// The two rules differ only in name, method signature and source type (parameter key
        /// versus parameter); both carry the Xss tag and an empty stack denylist.
        /// </summary>
        private static readonly SourceRule KeySourceRule = new SourceRule(
            "AspNetCoreFormKeys",
            new CommonRuleDetails(
                "System.String Microsoft.AspNetCore.Http.HttpRequest.Form.Keys.get_Item(System.String[])"),
            new[] { Common.Policy.Dataflow.EventTag.Xss },
            new StackDenylist(),
	        dataPointer: DataPointer.CreateTarget("R"),
            sourceType: InputOriginSourceType.PARAMETER_KEY);

        private static readonly SourceRule ValueSourceRule = new SourceRule(
            "AspNetCoreFormValues",
            new CommonRuleDetails(
                "System.String Microsoft.AspNetCore.Http.HttpRequest.Form.get_Item(System.String[])"),
            new[] { Common.Policy.Dataflow.EventTag.Xss },
            new StackDenylist(),
	        dataPointer: DataPointer.CreateTarget("R"),
            sourceType: InputOriginSourceType.PARAMETER);

        public FormCollectionProcessor(
            IThreadDataContainer threadDataContainer,
            SourceEventBuilder eventBuilder,
            IAssessContextInserter assessContextInserter)
        {
            _threadDataContainer = threadDataContainer;
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
        }

        public void Process(IFormCollection form)
        {
            // A single context wraps the form and is mutated for each key and value instead of
            // being rebuilt.
            var context = new DataFlowContext(null, form, null, null);

            foreach(var formKey in form.Keys)
            {
                // A null or empty key is skipped entirely, so neither its values nor any
                // parameters are recorded for it.
                if (string.IsNullOrEmpty(formKey))
                {
                    continue;
                }

                // Asked again before every event, so event creation can stop partway through a
                // form.
                if(true.Equals(_assessContextInserter.ShouldCreateSourceEvent()))
                {

                    // Value events for this key reuse this ParamArray, because only ReturnObject
                    // is changed for them below.
                    context.ParamArray = new object[] {new[] {formKey}};
                    context.ReturnObject = formKey;

                    var assessEvent = _eventBuilder.BuildForStringTarget(KeySourceRule, formKey, ref context);
                    if (assessEvent != null)
                    {
                        assessEvent.InputOriginSourceName = formKey;
                        _assessContextInserter.AddSource(formKey, assessEvent);
                    }
                }

                if (form.TryGetValue(formKey, out var formValues))
                {
                    // Parameters are recorded only when thread data exists, and the request itself
                    // may still be null.
                    if (_threadDataContainer?.ThreadData != null)
                    {
                        Logger.Trace(() => $"{nameof(Process)} adding request parameter {formKey} ({formValues.Count} values)");
                        _threadDataContainer.ThreadData.Request?.AddParameters(formKey, formValues);
                    }

                    foreach (var ret in formValues)
                    {
                        if(true.Equals(_assessContextInserter.ShouldCreateSourceEvent()))
                        {
                            context.ReturnObject = ret;
                            var assessEvent = _eventBuilder.BuildForStringTarget(ValueSourceRule, ret, ref context);
                            if (assessEvent != null)
                            {
                                // The origin name is the key, while the source is registered under
                                // the value string.
                                assessEvent.InputOriginSourceName = formKey;
                                _assessContextInserter.AddSource(ret, assessEvent);
                            }
                        }
                    }
                }
            }
        }
    }
}
