/*
 * Passes a form collection, found as a call's first argument, to FormCollectionProcessor. Calls
 * with no arguments, or whose first argument is null or not an IFormCollection, are ignored.
 */
using LanlaTra.Instrumentation;
using Microsoft.AspNetCore.Http;

namespace JalveMex.Assess.DataFlow.Source
{
    public class SourceSetFormAction : IDataFlowAction
    {
        private readonly FormCollectionProcessor _formProcessor;

        public SourceSetFormAction(FormCollectionProcessor formProcessor)
        {
            _formProcessor = formProcessor;
        }


        public void Execute(ref DataFlowContext context)
        {
            if (context.ParamArray == null || context.ParamArray.Length < 1)
            {
                return;
            }
            if (!(context.ParamArray[0] is IFormCollection form))
            {
                return;
            }
            _formProcessor.Process(form);
        }
    }
}
