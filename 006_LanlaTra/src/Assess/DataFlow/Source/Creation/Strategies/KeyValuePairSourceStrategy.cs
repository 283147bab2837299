/*
 * Turns each pair of a string key/value sequence into up to two sources: the key itself, typed
 * QueryStringKey, and the value, typed with the rule's source type, both named by the key. Pairs
 * with a null or empty key are skipped whole, and targets of any other type produce nothing.
 */
using System.Collections.Generic;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Source.Creation.Strategies
{
    /// <summary>
    /// Creates Sources from .Net <see cref="System.String"/> enumerable objects.
    ///
    /// Specifically used for <see cref="System.Collections.Specialized.NameValueCollection"/>
    ///
    /// </summary>
    public class KeyValuePairSourceStrategy : ISourceStrategy
    {
        private readonly SourceEventBuilder _eventBuilder;
        private readonly AssessContextInserter _assessContextInserter;

        public KeyValuePairSourceStrategy(SourceEventBuilder eventBuilder, AssessContextInserter assessContextInserter)
        {
            _assessContextInserter = assessContextInserter;
            _eventBuilder = eventBuilder;
        }

        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            if (!(target is IEnumerable<KeyValuePair<string,string>> pairList))
            {
                return;
            }
            
            foreach(var pair in pairList)
            {
                // An empty key skips the pair even when its value is non-empty.
                if (!string.IsNullOrEmpty(pair.Key))
                {
                    // For example, the pair ("id", "5") yields a QueryStringKey source for "id"
                    // and a rule.SourceType source for "5", both named "id".
                    AddSourceForString(rule, ref context, InputOriginSourceType.QueryStringKey, pair.Key, pair.Key);
                    AddSourceForString(rule, ref context, rule.SourceType, pair.Key, pair.Value);
                }
            }
        }

        private void AddSourceForString(SourceRule rule, 
            ref DataFlowContext context, InputOriginSourceType inputType, string inputName, string val)
        {
            // The builder returns null for a null, empty, intern-like or already-traced value, so
            // such a key or value adds no event.
            var sensorEvent = _eventBuilder.BuildForStringTarget(rule, val, ref context);
            if (sensorEvent == null)
            {
                return;
            }

            // These replace the type and name the builder copied from the rule.
            sensorEvent.InputOriginSourceType = inputType;
            sensorEvent.InputOriginSourceName = inputName;

            // Only the field the rule targets has NeedsHashCodeAppended cleared; other target
            // types leave the event unchanged.
            switch (rule.Target.Type)
            {
                case DataPointerType.ReturnValue:
                    sensorEvent.ReturnField.NeedsHashCodeAppended = false;
                    break;
                case DataPointerType.This:
                    sensorEvent.ThisObject.NeedsHashCodeAppended = false;
                    break;
                case DataPointerType.Parameter:
                    sensorEvent.Args[rule.Target.ParameterIndex].NeedsHashCodeAppended = false;
                    break;
            }

            // The value string is the TraceMap key, which is also what makes a repeated string
            // skip later builds.
            _assessContextInserter.AddSource(val, sensorEvent);
        }
    }
}
