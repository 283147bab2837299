namespace LanlaTra.Product.Assess.Reporting.HashStrategies
{
    using Model.Http;
    using Model.Trace;
    using System.Collections.Generic;
    using System.Text;


    /// <summary>
    /// Provides a hash value for a finding on the server side.
    /// </summary>
    public class DataFlowHashStrategy : IHashStrategy
    {
        private readonly HashDataHelper _hashDataHelper = new HashDataHelper();

        /// <summary>
        /// Gets the finding hash from a finding object.
        /// </summary>
        /// <param name="finding">The finding object</param>
        /// <param name="request">The request object</param>
        /// <param name="requestActivity">The activity object</param>
        /// <returns>The hash that represents this finding</returns>
        public string CreateHashData(FindingSensors finding, RequestData request, RequestActivity requestActivity)
        {
            var sb = new StringBuilder(128);
            sb.Append(finding.RuleId);

            // Gather data from sources to apply to the hash
            var events = finding.Events;
            AddSourceData(events, sb);

            _hashDataHelper.AddRequestData(request, requestActivity, sb);

            return sb.ToString();
        }

        /// <summary>
        /// Add type and name to the hash for speed, instead of the full command line
        /// </summary>
        /// <param name="events">a list of events from the finding</param>
        /// <param name="sb">the stringBuilder in use by the hash method</param>
        /// <remarks>
        /// The name of the source should never be null or empty, given how the data flow
        /// map data works. It is, however, a <see cref="StringBuilder" />, which can
        /// accept null without issue.
        /// <para>
        /// If the type of the source is AssessEventSource.None, we won't Append it as it
        /// it is the default value. This will have no impact on <paramref name="sb" />.
        /// </para>
        /// </remarks>
        private static void AddSourceData(IReadOnlyList<AssessEvent> events, StringBuilder sb)
        {
            for (var index = 0; index < events.Count; index++)
            {
                var assessEvent = events[index];
                if (assessEvent.InputOriginSourceType != AssessEventSource.None)
                {
                    sb.Append(assessEvent.InputOriginSourceType);
                }

                if (string.IsNullOrEmpty(assessEvent.InputOriginSourceName))
                {
                    continue;
                }
                sb.Append(assessEvent.InputOriginSourceName);
            }
        }
    }
}
