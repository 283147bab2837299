/*
 * After-method hook that waits for the task returned by an instrumented model-binding call, reads
 * the bound model from the task's result through reflection accessors, and passes the parsed parts
 * of that model to the protect manager as body input for the current request. HandleEvent either
 * processes an already successful task at once or attaches a continuation. InputFormatterCompleted
 * then does the extraction and reporting.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using LanlaTra.Model.Http;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.MethodEventHandlers;
using LanlaTra.Product.Protect.StructuredDataParsing;
using LanlaTra.Utilities.Reflection;
using JalveMex.Reflection;

namespace JalveMex.Protect
{
    public class MvcCoreModelBindingHandler : IProtectAfterEventHandler
    {
        private readonly IProtectManager _protectManager;
        private readonly IRequestContext _requestContext;
        private readonly IStructuredDataInputParser _protectDataInputParser;

        public MvcCoreModelBindingHandler(
            IProtectManager protectManager, 
            IRequestContext requestContext, 
            IStructuredDataInputParser protectDataInputParser)
        {
            _protectManager = protectManager;
            _requestContext = requestContext;
            _protectDataInputParser = protectDataInputParser;
        }

        public void HandleEvent(object thisObject, object[] parameters, object retObject)
        {
            // Return values that are not a Task, including null, are ignored.
            if (!(retObject is Task task))
            {
                return;
            }

            if (task.IsCompletedSuccessfully)
            {
                InputFormatterCompleted(task);
                return;
            }

            // The continuation is skipped for faulted or cancelled tasks, so
            // InputFormatterCompleted only sees tasks that ran to completion. ExecuteSynchronously
            // runs it on the thread that completes the task.
            task.ContinueWith(
                    InputFormatterCompleted, 
                    TaskContinuationOptions.NotOnFaulted | 
                    TaskContinuationOptions.NotOnCanceled | 
                    TaskContinuationOptions.ExecuteSynchronously
                );
        }

        private void InputFormatterCompleted(Task task)
        {
            var taskAccessor = new TaskAccessor<InputFormatterResultAccessor>(task, o => new InputFormatterResultAccessor(o));
            if (!taskAccessor.IsFullyBound)
            {
                return;
            }
            var formatterResult = taskAccessor.Result;
            // Processing stops for results that did not bind or carry no model, and below for null
            // or primitive-typed models.
            if (!formatterResult.IsFullyBound || !formatterResult.IsModelSet)
            {
                return;
            }
            if (formatterResult.Model == null || formatterResult.Model.GetType().IsPrimitive)
            {
                return;
            }
            IEnumerable<StructuredDataInputPart> parsedParts = _protectDataInputParser.ParseModelObject(formatterResult.Model, true);
            _protectManager.OnBodyInputReceived(_requestContext.Current, parsedParts);
        }
    }
}
