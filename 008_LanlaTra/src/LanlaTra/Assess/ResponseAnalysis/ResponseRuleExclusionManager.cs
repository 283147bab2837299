/*
 * Tells response analysis whether a rule is switched off for the request in progress, by asking
 * the exclusion manager about URL exclusions in assess mode for the current request's URI.
 */
using LanlaTra.Exclusions;
using LanlaTra.Model.Http;
using System;

namespace LanlaTra.Assess.ResponseAnalysis
{
    public class ResponseRuleExclusionManager : IResponseRuleExclusionManager
    {
        private readonly IRequestContext _requestContext;
        private readonly IExclusionManager _exclusionManager;

        public ResponseRuleExclusionManager(IRequestContext requestContext, IExclusionManager exclusionManager)
        {
            _requestContext = requestContext;
            _exclusionManager = exclusionManager;
        }

        public bool IsExcluded(string ruleId)
        {
            var current = _requestContext.Current;
            // With no current request there is no URL to match, so the rule is treated as not
            // excluded.
            if (current == null)
            {
                return false;
            }

            return _exclusionManager.IsDisabledByUrl(ExclusionMode.Assess, ruleId, current.Uri);
        }
    }
}
