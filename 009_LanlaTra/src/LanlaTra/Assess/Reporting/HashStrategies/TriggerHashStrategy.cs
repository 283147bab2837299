/*
 * Builds a finding's hash input from only its rule id and the request's location and method,
 * ignoring events and properties.
 */
using System.Text;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.Reporting.HashStrategies
{
    public class TriggerHashStrategy : IHashStrategy
    {
        private readonly HashDataHelper hashDataHelper = new HashDataHelper();

        public string CreateHashData(FindingSensors finding)
        {
            var sb = new StringBuilder(128)
                .Append(finding.RuleId);
            this.hashDataHelper.AddRequestData(finding.Request, sb);
            return sb.ToString();
        }
    }
}
