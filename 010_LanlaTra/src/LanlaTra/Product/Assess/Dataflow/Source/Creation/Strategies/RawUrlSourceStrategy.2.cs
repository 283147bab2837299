/*
 * Treats a string target as a raw URL and records a source event that covers only the query
 * string, the text after the first '?'. Non-string targets, empty strings and strings without '?'
 * record nothing.
 */
using System;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Logging;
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
            var inputTarget = target as string;
            if (string.IsNullOrEmpty(inputTarget))
            {
                return;
            }

            var firstIndexOfQueryDelimiter = inputTarget.IndexOf("?", StringComparison.Ordinal);
            if (firstIndexOfQueryDelimiter < 0)
            {
                return;
            }

            // For "/a/b?x=1" the '?' is at 4, so coverage starts at index 5.
            var indexOfBeginningOfQueryString = firstIndexOfQueryDelimiter + 1;
            // A trailing '?' as in "/a?" gives 3, which equals Length and still passes on to the
            // builder.
            if (indexOfBeginningOfQueryString > inputTarget.Length)
            {
                return;
            }

            var sourceEvent = _eventBuilder.BuildForStringTarget(rule, inputTarget, ref context, indexOfBeginningOfQueryString);
            if (sourceEvent == null)
            {
                return;
            }

            // The event is registered against the whole URL string, not the query substring.
            _assessContextInserter.AddSource(inputTarget, sourceEvent);
        }
    }
}
