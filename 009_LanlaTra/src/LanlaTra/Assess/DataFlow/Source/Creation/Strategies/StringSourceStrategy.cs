namespace LanlaTra.Assess.DataFlow.Source.Creation.Strategies
{
    using DalteNo.Policy.Dataflow;
    using LanlaTra.Sensors.DataFlow;

    /// <summary>
    /// This defines a strategy for string types
    /// </summary>
    public class StringSourceStrategy : ISourceStrategy
    {
        /// <summary>
        /// Used to insert events into the <see cref="AssessManager"/>.
        /// </summary>
        private readonly AssessContextInserter _assessContextInserter;

        /// <summary>
        /// The <see cref="SourceEventBuilder"/> instance for this instance
        /// </summary>
        private readonly SourceEventBuilder _eventBuilder;

        /// <summary>
        /// This defines a strategy for string types
        /// </summary>
        /// <param name="eventBuilder">The <see cref="SourceEventBuilder"/> instance for this instance</param>
        /// <param name="assessContextInserter">Used to insert events into the <see cref="AssessManager"/>.</param>
        public StringSourceStrategy(SourceEventBuilder eventBuilder, AssessContextInserter assessContextInserter)
        {
            this._assessContextInserter = assessContextInserter;
            this._eventBuilder = eventBuilder;
        }

        /// <summary>
        /// Perform the strategy.
        /// </summary>
        /// <param name="rule">A <see cref="SourceRule"/> to be used during strategy execution.</param>
        /// <param name="context">The context for the current data flow.</param>
        /// <param name="target">The target of the strategy.</param>
        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            // Handle single string
            var val = target as string;

            // A target that is not a string reaches the builder as null. Only a non-null event is
            // registered.
            var evt = this._eventBuilder.BuildForStringTarget(rule, val, ref context);
            if (evt == null)
            {
                return;
            }

            this._assessContextInserter.AddSource(val, evt);
        }
    }
}
