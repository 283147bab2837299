/*
 * Builds the text from which a data-flow finding's hash is derived: the rule id, then the request
 * data added by the helper, then each event's input origin type and name.
 */
namespace LanlaTra.Product.Assess.Reporting.HashStrategies
{
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Linq;
    using System.Text;

    using LanlaTra.Model.Trace;
    using LanlaTra.Model.Http;

    public class DataFlowHashStrategy : IHashStrategy
    {
        private readonly HashDataHelper _hashDataHelper = new HashDataHelper();

        public string CreateHashData(FindingSensors finding, RequestData request, RequestActivity requestActivity)
        {
            //finding->url->class->method->base_hash(headers)->user_input
            var sb = new StringBuilder(128);
            sb.Append(finding.RuleId);
            _hashDataHelper.AddRequestData(request, requestActivity, sb);
            AddSourceData(finding.Events, sb);

            return sb.ToString();
        }

        private static void AddSourceData(IReadOnlyList<AssessEvent> events, StringBuilder sb)
        {
            for (int i = 0; i < events.Count; ++i)
            {
                var current = events[i];

                // A default type and a null or empty name are skipped, so events without an origin
                // add nothing. Values are appended with no separator: for example, type
                // QUERYSTRING and name "id" give "QUERYSTRINGid".
                if (current.InputOriginSourceType != default)
                {
                    sb.Append(current.InputOriginSourceType);
                }

                if (!string.IsNullOrEmpty(current.InputOriginSourceName))
                {
                    sb.Append(current.InputOriginSourceName);
                }
            }
        }
    }
}
