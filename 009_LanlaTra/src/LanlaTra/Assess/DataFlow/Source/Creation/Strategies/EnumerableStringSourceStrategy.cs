namespace LanlaTra.Assess.DataFlow.Source.Creation.Strategies
{
    using System.Collections.Generic;

    using DalteNo.Policy.Dataflow;
    using DalteNo.TeamServerMessages.Finding.Event;
    using LanlaTra.Model.Trace;
    using LanlaTra.Sensors.DataFlow;

    /// <summary>
    /// This defines a strategy for handling string[]/IEnumerable string types
    /// </summary>
    public class EnumerableStringSourceStrategy : ISourceStrategy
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
        /// This defines a strategy for handling string[]/IEnumerable string types
        /// </summary>
        /// <param name="eventBuilder">The <see cref="SourceEventBuilder"/> instance for this instance</param>
        /// <param name="assessContextInserter">Used to insert events into the <see cref="AssessManager"/>.</param>
        public EnumerableStringSourceStrategy(SourceEventBuilder eventBuilder, AssessContextInserter assessContextInserter)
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
            // A string[] also passes the second check, so it is handled by the first only.
            if (target is string[] arrayOfStrings)
            {
                this.HandleStringArray(rule, ref context, arrayOfStrings);
            }
            else if (target is IEnumerable<string> traversible)
            {
                this.HandleEnumerableString(rule, ref context, traversible);
            }
        }

        private void HandleStringArray(SourceRule rule, ref DataFlowContext context, string[] values)
        {
            int count = values.Length;
            // An empty array produces no events.
            if (count == 0)
            {
                return;
            }

            for (int i = 0; i < count; i++)
            {
                this.AddSourceForString(rule, ref context, values[i]);
            }
        }

        private void HandleEnumerableString(SourceRule rule, ref DataFlowContext context, IEnumerable<string> arg)
        {
            // The sequence is enumerated once, and only here. A lazy sequence runs its producer
            // during this loop.
            foreach (var item in arg)
            {
                this.AddSourceForString(rule, ref context, item);
            }
        }

        private void AddSourceForString(SourceRule rule, ref DataFlowContext context, string val)
        {
            var evt = this._eventBuilder.BuildForStringTarget(rule, val, ref context);
            if (evt == null)
            {
                return;
            }
            // A name is assigned only when the call had exactly one argument, for example the key
            // passed to a lookup. With zero or several arguments the name stays unset.
            if (context.ParamArray != null &&
                context.ParamArray.Length == 1)
            {
                // A null argument yields a null name rather than an exception.
                evt.InputOriginSourceName = context.ParamArray[0]?.ToString();
            }

            this._assessContextInserter.AddSource(val, evt);
        }
    }
}
