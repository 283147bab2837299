/*
 * Method-enter hook that takes the single argument of an instrumented call and, when it is a
 * non-empty string, reports it to the protect manager as an uploaded file name for the current
 * request.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Http;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.MethodEventHandlers;

namespace JalveMex.Protect
{
    public class ContentDispositionSetFileNameHandler : IMethodEnter
    {
        private readonly IProtectManager _protectManager;
        private readonly IRequestContext _requestContext;

        public ContentDispositionSetFileNameHandler(IProtectManager protectManager, IRequestContext requestContext)
        {
            _protectManager = protectManager;
            _requestContext = requestContext;
        }

        public void Enter(ref DataFlowContext context)
        {
            // Only calls with exactly one argument are handled; a null argument array or any other
            // count is ignored.
            if (context.ParamArray == null || context.ParamArray.Length != 1)
            {
                return;
            }

            var name = context.ParamArray[0] as string;
            
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            _protectManager.OnFileUploadResolved(_requestContext.Current, name);
        }
    }
}
