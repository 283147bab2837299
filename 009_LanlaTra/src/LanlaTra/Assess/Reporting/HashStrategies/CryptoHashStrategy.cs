/*
 * Builds a finding's hash input from its rule id, its request route and method, and one value from
 * the first event.
 */
using System.Text;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.Reporting.HashStrategies
{
    public class CryptoHashStrategy : IHashStrategy
    {
        private readonly HashDataHelper hashDataHelper = new HashDataHelper();

        public string CreateHashData(FindingSensors finding)
        {
            var sb = new StringBuilder(128)
                .Append(finding.RuleId);
            this.hashDataHelper.AddRequestData(finding.Request, sb);
            sb.Append(this.GetEvents(finding.Events));
            return sb.ToString();
        }

        private string GetEvents(System.Collections.Generic.List<AssessEvent> events)
        {
            // Index 0 is read directly, so at least one event is required, and the first
            // argument's value wins over the signature.
            var originEvent = events[0];
            if (originEvent.Args != null && originEvent.Args.Length != 0)
            {
                return originEvent.Args[0].Value;
            }

            return originEvent.Signature;
        }
    }
}
