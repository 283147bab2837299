/*
 * Builds the identity string for a dataflow finding by concatenating three parts with no
 * separators between them: the rule id, the request data chosen by HashDataHelper, and the
 * input-origin source type and name of each event.
 */
using System.Collections.Generic;
using System.Text;
using LanlaTra.Model.Http;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Reporting.HashStrategies
{
    public class DataflowHashStrategy : IHashStrategy
    {
        private readonly HashDataHelper _hashDataHelper = new HashDataHelper();

        /// <inheritdoc />
        public string CreateHashData(FindingSensors finding, RequestData request, RequestActivity requestActivity)
        {
            var sb = new StringBuilder(128);
            sb.Append(finding.RuleId);
            _hashDataHelper.AddRequestData(request, requestActivity, sb);
            AddSourceData(finding.Events, sb);
            return sb.ToString();
        }

        // Source Name for dataflow sensor assessment is the source name
        private static void AddSourceData(IReadOnlyList<AssessEvent> events, StringBuilder sb)
        {
            // Every event contributes in list order. A zero source type is skipped, and so is a
            // null or empty source name, so an event with neither adds nothing.
            for (var i = 0; i < events.Count; i++)
            {
                var sourceEvent = events[i];
                if (sourceEvent.InputOriginSourceType != 0)
                {
                    sb.Append(sourceEvent.InputOriginSourceType);
                }

                if (!string.IsNullOrEmpty(sourceEvent.InputOriginSourceName))
                {
                    sb.Append(sourceEvent.InputOriginSourceName);
                }
            }
        }
    }
}
