/*
 * Builds a finding's hash input from its rule id, its request route and method, and the input
 * origin type and name of every event, all concatenated without separators.
 */
using System.Text;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.Reporting.HashStrategies
{
    public class DataFlowHashStrategy : IHashStrategy
    {
        private readonly HashDataHelper hashDataHelper = new HashDataHelper();

        public string CreateHashData(FindingSensors finding)
        {
            var sb = new StringBuilder(128)
                .Append(finding.RuleId);
            this.hashDataHelper.AddRequestData(finding.Request, sb);
            AddEvents(finding.Events, sb);
            return sb.ToString();
        }

        private static void AddEvents(System.Collections.Generic.List<AssessEvent> events, StringBuilder sb)
        {
            // A null event list adds nothing, leaving just the rule id and request data.
            if (events == null)
            {
                return;
            }

            for (int i = 0; i < events.Count; i++)
            {
                var evt = events[i];
                // UNKNOWN types and empty names are skipped, so an event with neither contributes
                // nothing to the hash.
                if (evt.InputOriginSourceType != SourceType.UNKNOWN)
                {
                    sb.Append(evt.InputOriginSourceType);
                }
                if (!string.IsNullOrEmpty(evt.InputOriginSourceName))
                {
                    sb.Append(evt.InputOriginSourceName);
                }
            }
        }
    }
}
