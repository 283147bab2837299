/*
 * Maps protect hook rules to ASP.NET handlers. No rule gets a method-enter handler. Only the
 * files-parsing rule gets a method-leave handler, which is built from the injected protect manager
 * and request context.
 */
using LanlaTra.Instrumentation.Policy.Protect;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.MethodEventHandlers;
using LanlaTra.Model.Http;

namespace LanlaTra.AspNet.Protect
{
    public class AspNetProtectHookBuilder : IProtectHookBuilder
    {
        private readonly IProtectManager _protectManager;
        private readonly IRequestContext _requestContext;

        public AspNetProtectHookBuilder(IProtectManager protectManager, IRequestContext requestContext)
        {
            _protectManager = protectManager;
            _requestContext = requestContext;
        }

        /// <summary>
        /// No built-in support
        /// </summary>
        public IMethodEnter GetMethodEnterHandlerForRule(ProtectHookMethodRule rule)
        {
            return null;
        }

        /// <summary>
        /// Called on exit of Http built in methods
        /// </summary>
        public IProtectAfterEventHandler GetMethodLeaveHandlerForRule(ProtectHookMethodRule rule)
        {

            // Rules are matched by exact name. Each call creates a new handler, and any other name
            // returns null.
            switch (rule.Name)
            {
                case "httprequest-files-parsing-aspnet":
                    return new HttpRequestFilesEventHandler(_protectManager, _requestContext);
            }

            return null;
        }
    }
}
