/*
 * Handles a method-enter event whose first argument is a form collection. For each form field, it
 * records the field on the current request when one exists, and it reports the field to the
 * protect manager in every case.
 */
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Http;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.GlobalRules;
using LanlaTra.Product.Protect.MethodEventHandlers;
using Microsoft.AspNetCore.Http;
using NLog;

namespace JalveMex.Protect
{
    public class RequestSetFormHandler : IMethodEnter
    {
        private readonly IProtectManager _protectManager;
        private readonly IRequestContext _requestContext;
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(RequestSetFormHandler));

        /// <summary>
        /// DI constructor
        /// </summary>
        /// <param name="protectManager"></param>
        /// <param name="requestContext"></param>
        public RequestSetFormHandler(IProtectManager protectManager, IRequestContext requestContext)
        {
            _protectManager = protectManager;
            _requestContext = requestContext;
        }

        /// <summary>
        /// Analyze the form which can contain XSS or PathTraversal value
        /// </summary>
        /// <param name="context"></param>
        public void Enter(ref DataFlowContext context)
        {
            // A missing or empty argument array means there is no form to inspect.
            if (context.ParamArray == null || context.ParamArray.Length < 1) return;

            // Calls whose first argument is not an IFormCollection are ignored.
            if (!(context.ParamArray[0] is IFormCollection formCollection)) return;

            foreach (var formParam in formCollection)
            {
                // When there is no current request, the field is not stored, but it is still
                // passed to OnParameterResolved below with a null context.
                if (_requestContext.Current != null)
                {
                    Logger.Trace(() => $"{nameof(Enter)} adding request parameter: {formParam.Key}");
                    _requestContext.Current.AddParameters(formParam.Key, formParam.Value);
                }

                _protectManager.OnParameterResolved(_requestContext.Current, formParam.Key, formParam.Value);
            }
        }
    }
}
