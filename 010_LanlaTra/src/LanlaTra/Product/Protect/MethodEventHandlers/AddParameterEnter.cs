/*
 * Runs on entry to an instrumented method that adds a parameter, and records that name and value
 * on the current request while a form collection is being filled. It reads the per-thread request
 * data and activity and checks the name and a supplemental-data flag. It then adds the parameter
 * inside an assess scope and passes any names the request resolves on to the protect manager.
 */
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess;
using System;
using System.Collections.Generic;
using NLog;

namespace LanlaTra.Product.Protect.MethodEventHandlers
{
    public class AddParameterEnter : IMethodEnter
    {
        public const string RuleName = "AspNetAddParameter";

        private readonly IProtectManager _protectManager;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IAssessScopeHelper _assessScopeHelper;

        public AddParameterEnter(
            IProtectManager protectManager,
            IThreadDataContainer threadDataContainer,
            IAssessScopeHelper assessScopeHelper)
        {
            _protectManager = protectManager;
            _threadDataContainer = threadDataContainer;
            _assessScopeHelper = assessScopeHelper;
        }

        public void Enter(ref DataflowContext context)
        {
            var threadData = _threadDataContainer.ThreadData;
            RequestData requestData = threadData.Request;
            RequestActivity activity = threadData.RequestActivity;

            // This is might be the case when a request starts on a component other than the Event Handler
            if (requestData == null || activity == null)
            {
                return;
            }

            // The first argument is the parameter name and the second is its value; a null, empty
            // or non-string name ends the call before the flag is checked.
            var paramName = context.ParamArray[0] as string;
            if (string.IsNullOrEmpty(paramName))
            {
                return;
            }

            if (!IsWithinFormFillingCollection(activity))
            {
                return;
            }

            var paramValue = context.ParamArray[1] as string;

            var protectInfo = new ProtectInfo(requestData, activity, threadData.ProtectContext);
            // A missing or non-string value is recorded as an empty string.
            ProcessNewPostParameter(protectInfo, paramName, paramValue ?? string.Empty);
        }

        private void ProcessNewPostParameter(ProtectInfo protectInfo, string name, string value)
        {
            // The scope is disposed when the using block ends, after the protect manager has been
            // notified.
            using (var scopeHelper = _assessScopeHelper.StartScope(true))
            {
                var resolvedNames = protectInfo.RequestData?.AddParameters(name, value);
                // Nothing is reported when AddParameters returns null or an empty collection.
                if (resolvedNames != null && resolvedNames.Count > 0)
                {
                    _protectManager.OnParametersResolved(
                        protectInfo,
                        new[] { (name, (IList<string>)resolvedNames) }
                    );
                }
            }
        }

        /// <summary>
        /// True only while the activity carries the form-filling entry with the exact value "1"; a
        /// missing entry or any other value returns false.
        /// </summary>
        private static bool IsWithinFormFillingCollection(RequestActivity activity)
        {
            return activity.TryGetSupplementalData(SupplementalDataConstants.FillingFormCollection, out string value) &&
                   value == "1";
        }
    }
}
