/*
 * Turns each key-value pair of a string-to-string enumerable into two source events, one for the
 * key tagged as a parameter key and one for the value tagged with the rule's source type, both
 * named by the key. Execute walks the pairs, and AddSourceForString builds, labels and registers
 * each event through the shared event builder and context inserter.
 */
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Shared.DataFlow.Source;
using System.Collections.Generic;

namespace LanlaTra.Product.Assess.DataFlow.Source.Creation.Strategies
{
    /// <summary>
    /// Allows for the creation source events for System.Collections.Generic.IEnumerable&lt;KeyValuePair&lt;string, string&gt;&gt;
    /// source rules.
    /// </summary>
    public class KeyValuePairSourceStrategy : ISourceStrategy
    {
        private readonly SourceEventBuilder _eventBuilder;
        private readonly IAssessContextInserter _assessContextInserter;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="eventBuilder"><see cref="SourceEventBuilder"/></param>
        public KeyValuePairSourceStrategy(SourceEventBuilder eventBuilder, IAssessContextInserter assessContextInserter)
        {
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
        }

        /// <summary>
        /// Executes this source strategy which creates multiple source events, one for the values of the 
        /// key-value pair and one for each key-value pair key.
        /// </summary>
        /// <param name="rule"><see cref="SourceRule"/></param>
        /// <param name="context"><see cref="DataFlowContext"/></param>
        /// <param name="target">The IEnumerable&lt;KeyValuePair&lt;string, string&gt;&gt; object</param>
        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            var keyValuePairs = target as IEnumerable<KeyValuePair<string, string>>;
            // Targets of any other type are ignored without error.
            if (keyValuePairs == null) return;
            using (IEnumerator<KeyValuePair<string, string>> e = keyValuePairs.GetEnumerator())
            {
                while (e.MoveNext())
                {
                    KeyValuePair<string, string> keyValuePair = e.Current;
                    // Pairs with a null or empty key produce no event at all, not even one for
                    // their value.
                    if (string.IsNullOrEmpty(keyValuePair.Key)) continue;
                    AddSourceForString(rule, ref context, InputOriginSourceType.PARAMETER_KEY, keyValuePair.Key, keyValuePair.Key);
                    // For a pair ("id", "42") this yields a PARAMETER_KEY event named "id" for the
                    // string "id", then an event of the rule's source type named "id" for "42".
                    AddSourceForString(rule, ref context, rule.SourceType, keyValuePair.Key, keyValuePair.Value);
                }
            }
        }

        private void AddSourceForString(SourceRule rule, ref DataFlowContext context, InputOriginSourceType inputType,
            string inputName,
            string val)
        {
            AssessEvent sourceEvent = _eventBuilder.BuildForStringTarget(rule, val, ref context);
            // A null event from the builder means nothing is labeled or registered for this
            // string.
            if (sourceEvent == null)
                return;
            sourceEvent.InputOriginSourceType = inputType;
            sourceEvent.InputOriginSourceName = inputName;
            // Only the data pointer the rule targets has its hash-code flag cleared, and other
            // target types leave the event unchanged; for a Parameter target the rule's
            // ParameterIndex has to be a valid index into Args.
            switch (rule.Target.Type)
            {
                case DataPointerType.Return:
                    sourceEvent.ReturnField.NeedsHashCodeAppended = false;
                    break;
                case DataPointerType.ThisObject:
                    sourceEvent.ThisObject.NeedsHashCodeAppended = false;
                    break;
                case DataPointerType.Parameter:
                    sourceEvent.Args[rule.Target.ParameterIndex].NeedsHashCodeAppended = false;
                    break;
            }

            // The event is registered under the string it was built for, which is the key itself
            // for key events and the value otherwise.
            _assessContextInserter.AddSource(val, sourceEvent);
        }
    }
}
