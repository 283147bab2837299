/*
 * Turns a target that enumerates string key-value pairs into source events, and ignores every
 * other target type. Each pair with a non-empty key yields up to two events, one for the key text
 * typed as a parameter key and one for the value typed with the rule's own source type, and both
 * are named after the key. AddSourceForString builds each event and sets its origin type and name.
 * It then clears the hash-code flag on whichever data pointer the rule targets and registers the
 * event under the string it was built for.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Source.Creation.Strategies
{
    /// <summary>
    /// Handles source strategy for <see cref="object"/> that is a key-value pair enumerable.
    /// </summary>
    public class KeyValuePairSourceStrategy : ISourceStrategy
    {
        private readonly SourceEventBuilder _eventBuilder;
        private readonly AssessContextInserter _assessContextInserter;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="eventBuilder">Source event builder</param>
        /// <param name="assessContextInserter">Where the sources are added to the flow context</param>
        public KeyValuePairSourceStrategy(
            SourceEventBuilder eventBuilder,
            AssessContextInserter assessContextInserter)
        {
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
        }

        /// <inheritdoc />
        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            if (!(target is IEnumerable<KeyValuePair<string, string>> enumerable))
            {
                return;
            }

            foreach (var kvPair in enumerable)
            {
                // Pairs with a null or empty key are skipped whole, value included; for ("id",
                // "42") this emits an event for "id" named "id" and one for "42" named "id".
                if (!string.IsNullOrEmpty(kvPair.Key))
                {
                    AddSourceForString(
                        rule,
                        ref context,
                        InputOriginSourceType.PARAMETER_KEY,
                        kvPair.Key,
                        kvPair.Key);
                    AddSourceForString(
                        rule,
                        ref context,
                        rule.SourceType,
                        kvPair.Key,
                        kvPair.Value);
                }
            }
        }

        private void AddSourceForString(SourceRule rule,
            ref DataFlowContext context,
            InputOriginSourceType inputType,
            string inputName,
            string val)
        {
            // A null result means the builder declined this string, so nothing else is set or
            // added.
            var assessEvent = _eventBuilder.BuildForStringTarget(rule, val, ref context);
            if (assessEvent == null)
            {
                return;
            }

            assessEvent.InputOriginSourceType = inputType;
            assessEvent.InputOriginSourceName = inputName;
            // Only the pointer named by the rule's target is changed; other pointer types leave
            // every flag as the builder set it.
            switch (rule.Target.Type)
            {
                case DataPointerType.Return:
                    assessEvent.ReturnField.NeedsHashCodeAppended = false;
                    break;
                case DataPointerType.ThisObject:
                    assessEvent.ThisObject.NeedsHashCodeAppended = false;
                    break;
                case DataPointerType.Parameter:
                    // The rule's parameter index selects which argument entry loses the hash-code
                    // suffix.
                    assessEvent.Args[rule.Target.ParameterIndex].NeedsHashCodeAppended = false;
                    break;
            }

            // The event is stored under the key or value string passed in as val.
            _assessContextInserter.AddSource(val, assessEvent);
        }
    }
}
