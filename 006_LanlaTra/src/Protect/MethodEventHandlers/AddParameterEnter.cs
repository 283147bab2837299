/*
 * Handles entry into a hooked method that adds a named parameter to the current request, and
 * forwards the result to protect analysis. It reads the first two hooked arguments as name and
 * value. It acts only when a request is in progress and that request is flagged as filling its
 * form collection. It then stores the parameter on the request and passes the value list that
 * AddParameters returns to the protect manager.
 */
using System.Collections.Generic;
using LanlaTra.Assess;
using LanlaTra.Model.Http;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Protect.MethodEventHandlers
{
    public class AddParameterEnter : IMethodEnter
    {
        private readonly IAssessContext _assessContext;
        private readonly IProtectManager _protectManager;
        private readonly IRequestContext _requestContext;
        public const string RuleName = "AspNetAddParameter";

        public AddParameterEnter(IAssessContext assessContext, IProtectManager protectManager, IRequestContext requestContext)
        {
            _assessContext = assessContext;
            _protectManager = protectManager;
            _requestContext = requestContext;
        }

        public void Enter(ref DataFlowContext context)
        {
            RequestData request = _requestContext.Current;
            if (request == null)
            {
                return;
            }

            // A non-string argument becomes null through 'as' and stops processing, while a null
            // value at index 1 is passed on as is.
            string parameterName = context.ParamArray[0] as string;
            if (string.IsNullOrEmpty(parameterName))
            {
                return;
            }

            //if not within a form filling collection 
            //then we should ignore the add parameter call
            if (!IsWithinFormFillingCollection(request))
            {
                return;
            }

            string parameterValue = context.ParamArray[1] as string;
            ProcessNewPostParameter(request, parameterName, parameterValue);
        }

        private void ProcessNewPostParameter(RequestData request, string name, string value)
        {
            // The scope spans both the add and the notification, and it is disposed even if
            // OnParameterResolved throws.
            using (new ScopeHelper(_assessContext))
            {
                List<string> values = request.AddParameters(name, value);
                // A null or empty list leaves nothing to analyze, so the protect manager is not
                // notified.
                if (values != null && values.Count > 0)
                {
                    _protectManager.OnParameterResolved(request, name, values);
                }
            }
        }
        
        private static bool IsWithinFormFillingCollection(RequestData request)
        {
            // The flag must be present and true; a stored value that is not a bool makes the cast
            // throw InvalidCastException.
            return request.SupplementalData.TryGetValue("IsFillingFormCollection", out object isFormFilling) && (bool)isFormFilling;
        }
    }
}
