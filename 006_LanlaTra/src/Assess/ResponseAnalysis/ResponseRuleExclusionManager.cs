/*
 * Decides whether a response rule is switched off for the current request's URL, using the
 * exclusion manager in Assess mode.
 */
using LanlaTra.Exclusions;
using LanlaTra.Model.Http;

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
			var request = _requestContext.Current;
			if (request == null)
			{
				// With no current request there is no URL to match, so the rule is treated as not
				// excluded.
				return false;
			}

			return _exclusionManager.IsDisabledByUrl(ExclusionMode.Assess, ruleId, request.Uri);
		}
	}
}
