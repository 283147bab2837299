/*
 * Marks only the query part of a raw URL string as a source, using an offset into the string.
 */
using System;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;

namespace LanlaTra.Product.Assess.Dataflow.Source.Creation.Strategies
{
    public class RawUrlSourceStrategy : ISourceStrategy
    {
        private readonly SourceEventBuilder _eventBuilder;
        private readonly IAssessContextInserter _assessContextInserter;

        public RawUrlSourceStrategy(
            SourceEventBuilder eventBuilder,
            IAssessContextInserter assessContextInserter)
        {
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
        }

        public void Execute(SourceRule rule, ref DataflowContext context, object target)
        {
            // Non-string targets, null, and empty strings produce no event.
            if (!(target is string value))
            {
                return;
            }

            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            // Only the first '?' counts; a URL without one has no query and is skipped.
            int queryStringMarkIndex = value.IndexOf("?", StringComparison.Ordinal);
            if (queryStringMarkIndex < 0)
            {
                return;
            }

            // The event starts just after '?', e.g. "/a?b=1" has '?' at 2 and starts at 3. For
            // "/a?", the start equals the length 3 and still passes the check.
            int queryStringValueStart = queryStringMarkIndex + 1;
            if (queryStringValueStart > value.Length)
            {
                return;
            }

            var sourceEvent = _eventBuilder.BuildForStringTarget(rule, value, ref context, queryStringValueStart);
            if (sourceEvent == null)
            {
                return;
            }

            _assessContextInserter.AddSource(value, sourceEvent);
        }
    }
}
