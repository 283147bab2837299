using System.Collections.Generic;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Shared.Source;
using JetBrains.Annotations;

namespace LanlaTra.Product.Assess.DataFlow.Source.Creation.Strategies
{
    /// <summary>
    /// This strategy performs source checks on keypair targets.
    /// </summary>
    /// <seealso cref="ISourceStrategy" />
    public class KeyValuePairSourceStrategy : ISourceStrategy
    {
        /// <summary>
        /// The event builder
        /// </summary>
        private readonly SourceEventBuilder _eventBuilder;

        /// <summary>
        /// The assess context inserter
        /// </summary>
        private readonly IAssessContextInserter _assessContextInserter;

        /// <summary>
        /// Initializes a new instance of the <see cref="KeyValuePairSourceStrategy"/> class.
        /// </summary>
        /// <param name="eventBuilder">The event builder.</param>
        /// <param name="assessContextInserter">The assess context inserter.</param>
        public KeyValuePairSourceStrategy(
            [NotNull] SourceEventBuilder eventBuilder,
            [NotNull] IAssessContextInserter assessContextInserter)
        {
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
        }

        /// <inheritdoc />
        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            // Targets that are not string-keyed, string-valued pair sequences are ignored without
            // an event.
            if (target is IEnumerable<KeyValuePair<string, string>> enumerable)
            {
                foreach (KeyValuePair<string, string> keyValuePair in enumerable)
                {
                    // Pairs with a null or empty key are skipped entirely, so their values are not
                    // sourced either.
                    if (string.IsNullOrEmpty(keyValuePair.Key) == false)
                    {
                        // The key is sourced first as PARAMETER_KEY, naming itself; the value then
                        // gets the rule's own source type under the key's name, so a pair
                        // ("q","x") yields two events named "q".
                        AddSourceForString(rule, ref context, InputOriginSourceType.PARAMETER_KEY, keyValuePair.Key, keyValuePair.Key);

                        AddSourceForString(rule, ref context, rule.SourceType, keyValuePair.Key, keyValuePair.Value); // the value
                    }
                }
            }
        }

        /// <summary>
        /// Adds the source for string.
        /// </summary>
        /// <param name="rule">The rule.</param>
        /// <param name="context">The context.</param>
        /// <param name="inputType">Type of the input.</param>
        /// <param name="inputName">Name of the input.</param>
        /// <param name="val">The value.</param>
        private void AddSourceForString(SourceRule rule, ref DataFlowContext context, InputOriginSourceType inputType, string inputName, string val)
        {
            var sensorEvent = _eventBuilder.BuildForStringTarget(rule, val, ref context);

            if (sensorEvent == null)
            {
                return;
            }

            // Origin type and name are set after building so they replace whatever the builder
            // filled in.
            sensorEvent.InputOriginSourceType = inputType;
            sensorEvent.InputOriginSourceName = inputName;

            var dataPointerType = rule.Target.Type;
            switch (dataPointerType)
            {
                case DataPointerType.Return:
                    sensorEvent.ReturnField.NeedsHashCodeAppended = false;
                    break;
                case DataPointerType.ThisObject:
                    sensorEvent.ThisObject.NeedsHashCodeAppended = false;
                    break;
                case DataPointerType.Parameter:
                    // ParameterIndex must be a valid index into Args for this event, or this line
                    // throws.
                    sensorEvent.Args[rule.Target.ParameterIndex].NeedsHashCodeAppended = false;
                    break;
            }

            _assessContextInserter.AddSource(val, sensorEvent);
        }
    }
}
