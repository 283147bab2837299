/*
 * Marks a raw request URL as a source only when it carries a query string, telling the event
 * builder the offset where the query begins. For example, in "/a?b=1" the '?' is at index 2, so
 * the query starts at 3. A URL without '?', an empty string or a non-string target adds nothing.
 */
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Source.Creation.Strategies
{
    public class RawUrlSourceStrategy : ISourceStrategy
    {
        private readonly SourceEventBuilder _eventBuilder;
        private readonly AssessContextInserter _assessContextInserter;

        public RawUrlSourceStrategy(SourceEventBuilder eventBuilder, AssessContextInserter assessContextInserter)
        {
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
        }

        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            var rawUrl = target as string;
            if (string.IsNullOrEmpty(rawUrl))
            {
                return;
            }

            var queryDividerIndex = rawUrl.IndexOf("?", System.StringComparison.Ordinal);
            if (queryDividerIndex < 0)
            {
                return;
            }

            // For a trailing '?', as in "/a?", the start equals the length and the source is still
            // recorded.
            var queryStringStart = queryDividerIndex + 1;
            if (queryStringStart > rawUrl.Length)
            {
                return;
            }

            var sourceEvent = _eventBuilder.BuildForStringTarget(rule, rawUrl, ref context, queryStringStart);
            if (sourceEvent == null)
            {
                return; // there was a sampling exception
            }
            _assessContextInserter.AddSource(rawUrl, sourceEvent);
        }
    }
}
