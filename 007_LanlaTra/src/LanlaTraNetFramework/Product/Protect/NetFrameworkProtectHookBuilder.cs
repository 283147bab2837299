/*
 * Maps protect hook rules, by rule name, to the handler objects that run on entry to or exit from
 * an instrumented method. Each call builds a new handler from the dependencies injected here, and
 * a name with no match yields null.
 */
using LanlaTra.Instrumentation.Policy.Protect;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.MethodEventHandlers;
using LanlaTra.Product.Protect.StructuredDataParsing;
using LanlaTra;

namespace LanlaTraNetFramework.Product.Protect
{
    public class NetFrameworkProtectHookBuilder : IProtectHookBuilder
    {
        private readonly IAssessScopeHelper _assessScopeHelper;
        private readonly IProtectManager _protectManager;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IStructuredDataInputParser _structuredDataInputParser;

        public NetFrameworkProtectHookBuilder(
            IAssessScopeHelper assessScopeHelper,
            IProtectManager protectManager,
            IThreadDataContainer threadDataContainer,
            IStructuredDataInputParser structuredDataInputParser)
        {
            _assessScopeHelper = assessScopeHelper;
            _protectManager = protectManager;
            _threadDataContainer = threadDataContainer;
            _structuredDataInputParser = structuredDataInputParser;
        }

        public IMethodEnter GetMethodEnterHandlerForRule(ProtectHookMethodRule rule)
        {
            // Only the 'AspNetAddParameter' rule has an entry handler; every other rule gets null.
            return rule.Name == "AspNetAddParameter"
                ? new AddParameterEnter(_protectManager, _threadDataContainer, _assessScopeHelper)
                : null;
        }

        public IProtectAfterEventHandler GetMethodLeaveHandlerForRule(ProtectHookMethodRule rule)
        {
            switch (rule.Name)
            {
                case "web-api-file-upload":
                {
                    return new FileUploadReturnsFileNameHandler(_protectManager, _threadDataContainer);
                }
                // These four rule names share one body-parsing handler, and rule.Source is passed
                // into it to tell them apart.
                case "asp-net-mvc-model-binding":
                case "api-body-parsing-web-api":
                case "api-body-parsing-wcf":
                case "api-body-parsing-asmx":
                {
                    return new BodyParsingEventHandler(_protectManager, rule.Source, _threadDataContainer, _structuredDataInputParser);
                }
            }

            // Rules without a leave handler fall through to null, and so do names that differ only
            // in letter case, because the string switch is case-sensitive.
            return null;
        }
    }
}
