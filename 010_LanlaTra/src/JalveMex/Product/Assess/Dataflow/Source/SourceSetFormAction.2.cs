/*
 * Forwards a form collection passed as the first argument to the form processor.
 */
using LanlaTra.Instrumentation;

using Microsoft.AspNetCore.Http;

namespace JalveMex.Product.Assess.DataFlow.Source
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
            // Further arguments are ignored. A null or empty argument array, or a first argument
            // of another type, does nothing.
            if (context.ParamArray != null && context.ParamArray.Length >= 1 && context.ParamArray[0] is IFormCollection form)
                _formProcessor.Process(form);
        }
    }
}
