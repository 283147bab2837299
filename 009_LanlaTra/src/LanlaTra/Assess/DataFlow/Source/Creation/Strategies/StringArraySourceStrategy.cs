namespace LanlaTra.Assess.DataFlow.Source.Creation.Strategies
{
    using DalteNo.Logs;
    using DalteNo.Policy.Dataflow;
    using LanlaTra.Sensors.DataFlow;
    using NLog;

    /// <summary>
    /// This defines a strategy for string[] types
    /// </summary>
    public class StringArraySourceStrategy : ISourceStrategy
    {
        /// <summary>
        /// The <see cref="SourceEventBuilder"/> instance for this instance
        /// </summary>
        private readonly SourceEventBuilder _eventBuilder;

        /// <summary>
        /// Used to insert events into the <see cref="AssessManager"/>.
        /// </summary>
        private readonly AssessContextInserter _assessContextInserter;

        /// <summary>
        /// This defines a strategy for string[] types
        /// </summary>
        /// <param name="eventBuilder">The <see cref="SourceEventBuilder"/> instance for this instance</param>
        /// <param name="assessContextInserter">Used to insert events into the <see cref="AssessManager"/>.</param>
        public StringArraySourceStrategy(SourceEventBuilder eventBuilder, AssessContextInserter assessContextInserter)
        {
            this._eventBuilder = eventBuilder;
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
            // Only string[] targets are handled here. Anything else is ignored without logging.
            if (!(target is string[] arrayOfStrings))
            {
                return;
            }

            int count = arrayOfStrings.Length;
            if (count == 0)
            {
                return;
            }

            for (int i = 0; i < count; i++)
            {
                // Each element is registered separately. Elements for which the builder returns
                // null are skipped, and the loop continues.
                var val = arrayOfStrings[i];
                var evt = this._eventBuilder.BuildForStringTarget(rule, val, ref context);
                if (evt == null)
                {
                    continue;
                }

                this._assessContextInserter.AddSource(val, evt);
            }
        }
    }
}
