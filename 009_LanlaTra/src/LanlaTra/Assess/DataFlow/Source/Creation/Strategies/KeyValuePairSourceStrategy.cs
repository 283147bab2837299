namespace LanlaTra.Assess.DataFlow.Source.Creation.Strategies
{
    using System.Collections.Generic;
    using DalteNo.Policy.Dataflow;
    using DalteNo.TeamServerMessages.Finding.Event;
    using LanlaTra.Model.Trace;
    using LanlaTra.Sensors.DataFlow;

    /// <summary>
    /// This defines a strategy for transorming key value pair types
    /// </summary>
    public class KeyValuePairSourceStrategy : ISourceStrategy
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
        /// This defines a strategy for transorming key value pair types
        /// </summary>
        /// <param name="eventBuilder">The <see cref="SourceEventBuilder"/> instance for this instance</param>
        /// <param name="assessContextInserter">Used to insert events into the <see cref="AssessManager"/>.</param>
        public KeyValuePairSourceStrategy(SourceEventBuilder eventBuilder, AssessContextInserter assessContextInserter)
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
            // Targets that are not string/string pairs are ignored without logging.
            var traversible = target as IEnumerable<KeyValuePair<string, string>>;
            if (traversible == null)
            {
                return;
            }

            foreach (var param in traversible)
            {
                // Pairs with a null or empty key are skipped entirely, so their values are not
                // recorded either.
                if (string.IsNullOrEmpty(param.Key))
                {
                    continue;
                }

                // Add the key as an input
                this.AddSourceForString(rule, ref context, InputOriginSourceType.PARAMETER_KEY, param.Key, param.Key);
                // Add the value as the main input (either query param or header)
                this.AddSourceForString(rule, ref context, rule.SourceType, param.Key, param.Value);
            }
        }

        private void AddSourceForString(SourceRule rule, ref DataFlowContext context, InputOriginSourceType sourceType, string sourceName, string val)
        {
            var evt = this._eventBuilder.BuildForStringTarget(rule, val, ref context);
            if (evt == null)
            {
                return;
            }

            evt.InputOriginSourceType = sourceType;
            evt.InputOriginSourceName = sourceName;

            switch (rule.Target.Type)
            {
                case DataPointerType.Return:
                    evt.ReturnField.NeedsHashCodeAppended = false;
                    break;

                case DataPointerType.ThisObject:
                    evt.ThisObject.NeedsHashCodeAppended = false;
                    break;

                case DataPointerType.Parameter:
                    evt.Args[rule.Target.ParameterIndex].NeedsHashCodeAppended = false;
                    break;
            }

            this._assessContextInserter.AddSource(val, evt);
        }
    }
}
