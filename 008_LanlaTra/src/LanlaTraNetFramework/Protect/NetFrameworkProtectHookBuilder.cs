/*
 * Chooses protect hook handlers by rule name. Each handler gets the shared protect manager and
 * request context, and, where needed, the assess scope helper or structured-data parser injected
 * here. For both enter and leave hooks, a rule name it does not recognise gets null.
 */
using System.IO.Compression;
using LanlaTraNetFramework.Reflection;

using LanlaTra.Product.Assess;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.MethodEventHandlers;
using LanlaTra.Product.Protect.StructuredDataParsing;
using LanlaTra.Instrumentation.Policy.Protect;
using LanlaTra.Model.Http;

namespace LanlaTraNetFramework.Protect 
{
    public class NetFrameworkProtectHookBuilder : IProtectHookBuilder
    {
        private readonly IAssessScopeHelper          _assessScopeHelper;
        private readonly IProtectManager             _protectManager;
        private readonly IRequestContext             _requestContext;
        private readonly IStructuredDataInputParser  _structuredDataInputParser;

        public NetFrameworkProtectHookBuilder(IAssessScopeHelper assessScopeHelper,
                                              IProtectManager protectManager,
                                              IRequestContext requestContext,
                                              IStructuredDataInputParser structuredDataInputParser)
        {
            _assessScopeHelper = assessScopeHelper;
            _protectManager = protectManager;
            _requestContext = requestContext;
            _structuredDataInputParser = structuredDataInputParser;
        }

        /// <summary>
        /// Only the rule named AspNetAddParameter has an enter handler; every other name returns
        /// null.
        /// </summary>
        public IMethodEnter GetMethodEnterHandlerForRule(ProtectHookMethodRule rule)
        {
            if (rule.Name == "AspNetAddParameter")
            {
                return new AddParameterEnter(_protectManager, _requestContext, _assessScopeHelper);
            }
            return null;
        }

        public IProtectAfterEventHandler GetMethodLeaveHandlerForRule(ProtectHookMethodRule rule)
        {
            switch (rule.Name)
            {
                // Web API file uploads get a handler built from the manager and request context
                // alone.
                case "web-api-file-upload":
                    return new FileUploadReturnsFileNameHandler(_protectManager, _requestContext);
                // MVC model binding and the Web API, WCF and ASMX body-parsing rules share one
                // handler type, told apart by the rule's Source passed to it.
                case "asp-net-mvc-model-binding":
                case "api-body-parsing-web-api":
                case "api-body-parsing-wcf":
                case "api-body-parsing-asmx":
                    return new BodyParsingEventHandler(_protectManager, rule.Source, _requestContext, _structuredDataInputParser);
            }
            
            return null;
        }
    }
}
