/*
 * Builds the string a finding's hash is computed from: request data via the helper, then the rule
 * id, then the input origin of each event in list order.
 */
using System.Collections.Generic;
using System.Text;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Http;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Reporting.HashStrategies
{
    public class DataFlowHashStrategy : IHashStrategy
    {
        private readonly HashDataHelper _hashDataHelper = new HashDataHelper();

        public string CreateHashData(FindingSensors finding, RequestData request, RequestActivity requestActivity)
        {
            var sb = new StringBuilder(128);

            // Add the request data
            _hashDataHelper.AddRequestData(request, requestActivity, sb);

            // Rule Id
            sb.Append(finding.RuleId);

            // Add the sources
            AddSourceData(finding.Events, sb);

            var hashData = sb.ToString();
            return hashData;
        }

        /// <summary>
        /// Appends, for each event in order, its origin source type unless Undefined and its origin
        /// source name unless null or empty, with no separators between them. An event with neither
        /// adds nothing, and reordering the events changes the result.
        /// </summary>
        private static void AddSourceData(IReadOnlyList<AssessEvent> events, StringBuilder sb)
        {
            var ev = default(AssessEvent);
            for (int i = 0; i < events.Count; i++)
            {
                ev = events[i];

                if (ev.InputOriginSourceType != InputOriginSourceType.Undefined)
                {
                    sb.Append(ev.InputOriginSourceType);
                }
                
                if (!string.IsNullOrEmpty(ev.InputOriginSourceName))
                {
                    sb.Append(ev.InputOriginSourceName);
                }
            }
        }
    }
}
