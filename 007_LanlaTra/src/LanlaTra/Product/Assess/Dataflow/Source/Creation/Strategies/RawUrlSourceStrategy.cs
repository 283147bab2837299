/*
 * Marks the query string of a raw URL as a source and leaves the part before the first '?'
 * untracked.
 */
using System;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.DataFlow.Source.Creation.Strategies
{
    public class RawUrlSourceStrategy : ISourceStrategy
    {
        private readonly SourceEventBuilder _eventBuilder;
        private readonly IAssessContextInserter _assessContextInserter;

        public RawUrlSourceStrategy(SourceEventBuilder eventBuilder, IAssessContextInserter assessContextInserter)
        {
           _eventBuilder = eventBuilder;
           _assessContextInserter = assessContextInserter;
        }
        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            // Non-string, null or empty targets, and URLs without a '?', produce no source.
            if (!(target is string url) || string.IsNullOrEmpty(url))
                return;

            int questionMarkIndex = url.IndexOf("?", StringComparison.Ordinal);

            if (questionMarkIndex < 0)
                return;

            // This is the offset passed to the builder. For "/a?b=1" the '?' is at index 2, so
            // tracking starts at 3, which is "b=1".
            int queryStringStart = questionMarkIndex + 1;

            if (queryStringStart > url.Length)
                return;

            if (_eventBuilder.BuildForStringTarget(rule, url, ref context, queryStringStart) is AssessEvent sourceEvent)
            {
                // The event is keyed by the whole URL string; the offset only went to the builder.
                _assessContextInserter.AddSource(url, sourceEvent);
            }
        }
    }
}
