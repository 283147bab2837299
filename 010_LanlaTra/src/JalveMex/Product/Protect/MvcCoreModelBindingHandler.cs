/*
 * Inspects the value returned by a hooked method and, if it is a task, handles the task's result
 * once the task has completed successfully. The task and its result are read through reflection
 * accessors, and any non-primitive model found is parsed as body input. The parsed inputs go to
 * the protect manager together with the current thread's data.
 */
using System.Threading.Tasks;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Model.Http;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.MethodEventHandlers;
using LanlaTra.Product.Protect.StructuredDataParsing;
using LanlaTra.Utilities.Reflection;
using JalveMex.Reflection;
using LanlaTra;

namespace JalveMex.Product.Protect
{
    public class MvcCoreModelBindingHandler : IProtectAfterEventHandler
    {
        private readonly IProtectManager _protectManager;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IStructuredDataInputParser _protectDataInputParser;


        public MvcCoreModelBindingHandler(IProtectManager protectManager, IThreadDataContainer threadDataContainer,
            IStructuredDataInputParser protectDataInputParser)
        {
            _protectManager = protectManager;
            _threadDataContainer = threadDataContainer;
            _protectDataInputParser = protectDataInputParser;
        }

        /// <summary>
        /// Return values that are not tasks are ignored. Tasks that have already completed
        /// successfully are processed inline; otherwise a continuation is attached that is skipped
        /// for faulted or cancelled tasks.
        /// </summary>
        public void HandleEvent(object thisObject, object[] parameters, object retObject)
        {
            if (retObject is Task retTask)
            {
                if (retTask.IsCompletedSuccessfully)
                {
                    InputFormatterCompleted(retTask);
                }
                else
                {
                    retTask.ContinueWith(
                        InputFormatterCompleted, 
                        TaskContinuationOptions.NotOnFaulted |
                        TaskContinuationOptions.NotOnCanceled |
                        TaskContinuationOptions.ExecuteSynchronously);
                }
            }
        }
        /// <summary>
        /// Leaves without reporting anything if either accessor fails to bind, if the model is not
        /// set, or if the model is null.
        /// </summary>
        private void InputFormatterCompleted(Task task)
        {
            var taskAccessor = new TaskAccessor<InputFormatterResultAccessor>(task, o => new InputFormatterResultAccessor(o));

            if (!taskAccessor.IsFullyBound)
            {
                return;
            }

            var result = taskAccessor.Result;

            if (!result.IsFullyBound || !result.IsModelSet || result.Model == null)
            {
                return;
            }

            // Primitive models such as int or bool are skipped, but string is not primitive and is
            // still parsed.
            if (result.Model.GetType().IsPrimitive)
            {
                return;
            }

            var inputs = _protectDataInputParser.ParseModelObject(result.Model, UserInputType.BODY, "input", true);
            _protectManager.OnBodyInputsReceived(ProtectInfo.Create(_threadDataContainer.ThreadData), inputs);
        }
    }
}
