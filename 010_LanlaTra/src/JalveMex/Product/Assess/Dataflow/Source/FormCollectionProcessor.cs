/*
 * Turns the fields of an ASP.NET Core form into tracked dataflow source events. For each non-empty
 * key, it records the key as a parameter-key source and each of the key's values as a parameter
 * source, and both kinds are tagged for XSS. One DataflowContext wraps the form and is reused for
 * every key, with its ParamArray and ReturnObject overwritten before each build call. The inserter
 * decides, key by key, whether any events are made and stores each built event against its string.
 */
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.Http;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Source.Creation;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using NLog;
using System;
using SourceRule = LanlaTra.Instrumentation.Policy.Dataflow.SourceRule;
using OperationType = LanlaTra.Instrumentation.Policy.Dataflow.OperationType;

// @@ACFull
namespace JalveMex.Product.Assess.Dataflow.Source
{
    // @@Protect
    public class FormCollectionProcessor
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(FormCollectionProcessor));
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly SourceEventBuilder _eventBuilder;
        private readonly IAssessContextInserter _assessContextInserter;
        /// <summary>
        /// The two rules share the "R" target but differ in name, signature text and origin type,
        /// so a field's name and its contents produce distinguishable events.
        /// </summary>
        private static readonly SourceRule KeySourceRule = new SourceRule(
            "AspNetCoreFormKeys",
            new CommonRuleDetails("System.String Microsoft.AspNetCore.Http.HttpRequest.Form.Keys.get_Item(System.String[])", true, "", false, false, null, null, null),
            new[] { EventTag.Xss },
            new StackDenylist(null),
            DataPointer.CreateTarget("R"),
            false,
            InputOriginSourceType.PARAMETER_KEY,
            null,
            OperationType.None);
        private static readonly SourceRule ValueSourceRule = new SourceRule(
            "AspNetCoreFormValues",
            new CommonRuleDetails("System.String Microsoft.AspNetCore.Http.HttpRequest.Form.get_Item(System.String[])", true, "", false, false, null, null, null),
            new[] { EventTag.Xss },
            new StackDenylist(null),
            DataPointer.CreateTarget("R"),
            false,
            InputOriginSourceType.PARAMETER,
            null,
            OperationType.None);

        public FormCollectionProcessor(IThreadDataContainer threadDataContainer, SourceEventBuilder eventBuilder, IAssessContextInserter assessContextInserter)
        {
            _threadDataContainer = threadDataContainer;
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
        }

        public void Process(IFormCollection form)
        {
            var dataflowContext = new DataflowContext(null, form, null, null);

            foreach (var formKey in form.Keys)
            {
                // A null or empty key is skipped entirely, along with its values and
                // request-parameter recording.
                if (!string.IsNullOrEmpty(formKey))
                {
                    // If this returns false for a key, that key's values also produce no events
                    // and are not added to the request parameters.
                    if (_assessContextInserter.ShouldCreateSourceEvent())
                    {
                        // In addition to capturing the form values, we also add the form key to datatrack.
                        dataflowContext.ParamArray = new object[] { new[] { formKey } };
                        // ParamArray is set only for the key, so the value events built below
                        // still carry the key as their parameter.
                        dataflowContext.ReturnObject = formKey;

                        // A null event only drops the key's own source; its values are still
                        // processed.
                        var keyEvent = _eventBuilder.BuildForStringTarget(KeySourceRule, formKey, ref dataflowContext, 0);
                        if (keyEvent != null)
                        {
                            keyEvent.InputOriginSourceName = formKey;
                            _assessContextInserter.AddSource(formKey, keyEvent);
                        }

                        if (form.TryGetValue(formKey, out StringValues formValues))
                        {
                            if (_threadDataContainer?.ThreadData != null)
                            {
                                Logger.Trace(() => $"{nameof(Process)} adding request parameter {formKey} / {formValues}");
                                // When Request is null, nothing is recorded, but value events are
                                // still built.
                                _threadDataContainer.ThreadData.Request?.AddParameters(formKey, formValues);
                            }
                            // A key sent with several values, such as "a=1&a=2", yields two value
                            // events, both with origin name "a".
                            foreach (string s in formValues)
                            {
                                // Only ReturnObject changes per value; the context is otherwise
                                // the one prepared for the key.
                                dataflowContext.ReturnObject = s;
                                var valueEvent = _eventBuilder.BuildForStringTarget(ValueSourceRule, s, ref dataflowContext, 0);
                                if (valueEvent != null)
                                {
                                    valueEvent.InputOriginSourceName = formKey;
                                    _assessContextInserter.AddSource(s, valueEvent);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
