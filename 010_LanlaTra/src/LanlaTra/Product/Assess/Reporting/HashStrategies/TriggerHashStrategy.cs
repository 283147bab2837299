/*
 * Builds a trigger finding's identity string from its rule id plus the request locator and method
 * added by HashDataHelper, with nothing taken from the finding's events.
 */
using System.Text;
using LanlaTra.Model.Http;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Reporting.HashStrategies
{
    public class TriggerHashStrategy : IHashStrategy
    {
        private readonly HashDataHelper _hashDataHelper = new HashDataHelper();

        /// <inheritdoc />
        public string CreateHashData(FindingSensors finding, RequestData request, RequestActivity requestActivity)
        {
            var sb = new StringBuilder(128);
            sb.Append(finding.RuleId);
            _hashDataHelper.AddRequestData(request, requestActivity, sb);
            return sb.ToString();
        }
    }
}
