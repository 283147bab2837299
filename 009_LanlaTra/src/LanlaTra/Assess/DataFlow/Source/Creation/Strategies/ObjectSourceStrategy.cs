namespace LanlaTra.Assess.DataFlow.Source.Creation.Strategies
{
    using DalteNo.Policy.Dataflow;
    using LanlaTra.Sensors.DataFlow;

    /// <summary>
    /// This defines a strategy for handling an object that doesn't fit in any other strategy.
    /// </summary>
    public class ObjectSourceStrategy : ISourceStrategy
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
        /// This defines a strategy for handling an object that doesn't fit in any other strategy.
        /// </summary>
        /// <param name="eventBuilder">The <see cref="SourceEventBuilder"/> instance for this instance.</param>
        /// <param name="assessContextInserter">Used to insert events into the <see cref="AssessManager"/>.</param>
        public ObjectSourceStrategy(SourceEventBuilder eventBuilder, AssessContextInserter assessContextInserter)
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
            // This is the fallback for any target type. The builder decides whether the object
            // produces an event, and the object itself is registered as the source.
            var evt = this._sourceEventBuilder.BuildForObjectTarget(rule, target, ref context);
            if (evt == null)
            {
                return;
            }

            // The source is registered against this object instance, so a copy of it is not
            // tracked through this call.
            this._assessContextInserter.AddSource(target, evt);
        }
    }
}
