/*
 * Maps protect hook rules to handlers by rule name. One name yields a model-binding handler for
 * method leave, and two others yield method-enter handlers for content-disposition file names and
 * form reads. Any unmatched name makes either method return null. The model-binding handler comes
 * from an injected factory, while the enter handlers are built here with the shared protect
 * manager and request context.
 */
using System;
using LanlaTra.Model.Http;
using LanlaTra.Instrumentation.Policy.Protect;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.MethodEventHandlers;

namespace JalveMex.Protect
{
    public class NetCoreProtectHookBuilder : IProtectHookBuilder
    {
        private readonly IProtectManager _protectManager;
        private readonly IRequestContext _requestContext;
        private readonly Func<MvcCoreModelBindingHandler> _mvcCoreModelBindingHandlerFactory;

        public NetCoreProtectHookBuilder(
            IProtectManager protectManager,
            IRequestContext requestContext,
            Func<MvcCoreModelBindingHandler> mvcCoreModelBindingHandlerFactory)
        {
            _protectManager = protectManager;
            _requestContext = requestContext;
            _mvcCoreModelBindingHandlerFactory = mvcCoreModelBindingHandlerFactory;
        }

        public IProtectAfterEventHandler GetMethodLeaveHandlerForRule(ProtectHookMethodRule rule)
        {
            switch (rule.Name)
            {
                case "asp-net-core-mvc-model-binding":
                    // The factory is invoked once for each call that matches this rule.
                    return _mvcCoreModelBindingHandlerFactory();
            }

            return null;
        }

        public IMethodEnter GetMethodEnterHandlerForRule(ProtectHookMethodRule rule)
        {
            switch (rule.Name)
            {
                case "net-core-content-disposition-filename":
                    return new ContentDispositionSetFileNameHandler(_protectManager, _requestContext);
                case "net-core-read-form":
                    return new RequestSetFormHandler(_protectManager, _requestContext);
            }

            return null;
        }
    }
}
