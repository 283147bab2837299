namespace LanlaTra.Assess.DataFlow.Source.Creation.Strategies
{
    using System;
    using DalteNo.Policy.Dataflow;
    using LanlaTra.Sensors.DataFlow;

    /// <summary>
    /// This defines a strategy for handling HttpRequest.RawUrl nominal_taints. It takes the entire raw url,
    /// locates the query parameter separator, then creates a source event for everything after it.
    /// </summary>
    public class RawUrlSourceStrategy : ISourceStrategy
    {
        /// <summary>
        /// The <see cref="SourceEventBuilder"/> instance for this instance.
        /// </summary>
        private readonly SourceEventBuilder _sourceEventBuilder;

        /// <summary>
        /// Used to insert events into the <see cref="AssessManager"/>.
        /// </summary>
        private readonly AssessContextInserter _assessContextInserter;

        /// <summary>
        /// This defines a strategy for handling HttpRequest.RawUrl nominal_taints.
        /// </summary>
        /// <param name="eventBuilder">The <see cref="SourceEventBuilder"/> instance for this instance.</param>
        /// <param name="assessContextInserter">Used to insert events into the <see cref="AssessManager"/>.</param>
        public RawUrlSourceStrategy(SourceEventBuilder eventBuilder, AssessContextInserter assessContextInserter)
        {
            this._sourceEventBuilder = eventBuilder;
            this._assessContextInserter = assessContextInserter;
        }

        /// <summary>
        /// Perform the strategy.
        /// </summary>
        /// <param name="rule">A <see cref="SourceRule"/> to be used during strategy execution.</param>
        /// <param name="context">The context for the current data flow.</param>
        /// <param name="target">The target of the strategy.</param>
        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            // A non-string, null or empty target produces no event.
            if (!(target is string rawUrl) || string.IsNullOrEmpty(rawUrl))
            {
                return;
            }

            // Find the query parameter separator so we can split the url into 2 parts, up to and including
            // the separator, and then everything after the separator
            var queryStartIndex = rawUrl.IndexOf("?", StringComparison.Ordinal);
            // A URL with no "?" has no query part, so no event is created.
            if (queryStartIndex < 0)
            {
                return;
            }

            // The tracked range starts just after the "?". For example, "/a?b=1" has "?" at index
            // 2, so tracking starts at 3, which covers "b=1".
            var modelQueryStartIndex = queryStartIndex + 1;

            if (modelQueryStartIndex > rawUrl.Length)
            {
                return;
            }

            // The whole raw URL is registered, with the start index marking the query part. A URL
            // ending in "?" gives a start equal to its length.
            var evt = this._sourceEventBuilder.BuildForStringTarget(rule, rawUrl, ref context, modelQueryStartIndex);
            if (evt == null)
            {
                return;
            }

            this._assessContextInserter.AddSource(rawUrl, evt);
        }
    }
}
