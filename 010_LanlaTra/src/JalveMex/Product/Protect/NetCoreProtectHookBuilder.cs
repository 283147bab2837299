/*
 * Maps protect hook rules, by their name, to the handlers that run when the hooked method is
 * entered or left. The form-reading and content-disposition file name rules get a new handler on
 * each call, sharing the builder's protect manager and thread data container. The model-binding
 * rule gets the single handler instance given to the constructor. The one leave rule builds a
 * body-parsing handler with the rule's source and the structured data parser, and names matching
 * no case yield null.
 */
using LanlaTra;
using LanlaTra.Instrumentation.Policy.Protect;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.MethodEventHandlers;
using LanlaTra.Product.Protect.StructuredDataParsing;

namespace JalveMex.Product.Protect
{
    public class NetCoreProtectHookBuilder : IProtectHookBuilder
    {
        private readonly IProtectManager _protectManager;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly SetModelBindingResultHandler _setModelBindingResultHandler;
        private readonly IStructuredDataInputParser _structuredDataInputParser;
        
        public NetCoreProtectHookBuilder(
            IProtectManager protectManager,
            IThreadDataContainer threadDataContainer,
            SetModelBindingResultHandler setModelBindingResultHandler,
            IStructuredDataInputParser structuredDataInputParser)
        {
            _protectManager = protectManager;
            _threadDataContainer = threadDataContainer;
            _setModelBindingResultHandler = setModelBindingResultHandler;
            _structuredDataInputParser = structuredDataInputParser; 
        }

        public IMethodEnter GetMethodEnterHandlerForRule(ProtectHookMethodRule rule)
        {
            // Matching is on the exact, case-sensitive rule name.
            switch (rule.Name)
            {
                case "net-core-read-form":
                    return new RequestSetFormHandler(_protectManager, _threadDataContainer);
                case "net-core-content-disposition-filename":
                    return new ContentDispositionSetFileNameHandler(_protectManager, _threadDataContainer);
                case "asp-net-core-mvc-set-binding-result":
                    return _setModelBindingResultHandler;
                default:
                    return null;
            }
        }

        public IProtectAfterEventHandler GetMethodLeaveHandlerForRule(ProtectHookMethodRule rule)
        {
            // Any other rule name, including the enter rules above, gets no leave handler.
            if (rule.Name == "grpc-net-core-model-binding-result")
            {
                return new BodyParsingEventHandler(_protectManager, rule.Source, _threadDataContainer, _structuredDataInputParser);
            }

            return null;
        }
    }
}
