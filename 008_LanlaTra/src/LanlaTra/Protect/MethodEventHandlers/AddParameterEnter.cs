/*
 * Handles entry into an intercepted method that adds a named parameter to the current request. It
 * takes the name and value from the call's argument array. It records the pair only when a request
 * is active, the name is non-empty and the request's supplemental data flags form-collection
 * filling. It notifies the protect manager when recording yields flattened values, all inside a
 * propagator scope.
 */
using LanlaTra;
using System;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Model.Http;
using LanlaTra.Assess;

namespace LanlaTra.Protect.MethodEventHandlers
{
    public class AddParameterEnter : IMethodEnter
    {
        private readonly IProtectManager _protectManager;
        private readonly IRequestContext _requestContext;
        private readonly IPropagatorScope _propagatorScope;

        public const string RuleName = "AspNetAddParameter";

        public AddParameterEnter(IProtectManager protectManager, IRequestContext requestContext,
            IPropagatorScope propagatorScope)
        {
            _protectManager = protectManager;
            _requestContext = requestContext;
            _propagatorScope = propagatorScope;
        }

        public void Enter(ref DataFlowContext context)
        {
            var request = _requestContext.Current;
            if (request == null)
            {
                return;
            }

            // A non-string first argument becomes null through the cast and is skipped like an
            // empty name.
            var name = context.ParamArray[0] as string;
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            if (IsWithinFormFillingCollection(request) == false)
            {
                return;
            }

            // The value may be null or non-string; it is passed on as null without a check.
            var value = context.ParamArray[1] as string;

            ProcessNewPostParameter(request, name, value);
        }

        private void ProcessNewPostParameter(RequestData request, string name, string value)
        {
            // The scope is disposed when the block ends, even if recording throws.
            using (new ScopeHelper(_propagatorScope))
            {
                var flattenedValues = request.AddParameters(name, value);
                // A null or empty result means nothing to report, so the manager is not called.
                if (flattenedValues != null && flattenedValues.Count > 0)
                {
                    _protectManager.OnParameterResolved(request, name, flattenedValues);
                }
            }
        }

        private static bool IsWithinFormFillingCollection(RequestData request)
        {
            // A request without this key is treated as not filling a form collection.
            if (request.SupplementalData.TryGetValue(
                "IsFillingFormCollection", out var value) == false)
            {
                return false;
            }

            return (bool)value;
        }
    }
}
