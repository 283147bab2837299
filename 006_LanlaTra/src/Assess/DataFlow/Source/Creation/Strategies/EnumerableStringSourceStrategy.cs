/*
 * Makes one string source per element of a string array or other string sequence that the rule
 * targets, each built by BuildForStringTarget and then inserted with AddSource. Null, empty,
 * intern-like or already-traced elements are dropped by the builder. When the intercepted call has
 * exactly one argument, that argument's text becomes each event's source name in place of the
 * rule's.
 */
using System.Collections.Generic;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Source.Creation.Strategies
{
    /// <summary>
    /// Responsible for dealing with Strings stored in enumerable collections.
    /// Checks if the target of the sourcerule is a string[], or IEnumerable<string>
    /// </summary>
    public class EnumerableStringSourceStrategy : ISourceStrategy
    {
        private readonly SourceEventBuilder _eventBuilder;
        private readonly AssessContextInserter _assessContextInserter;

        public EnumerableStringSourceStrategy(SourceEventBuilder eventBuilder, AssessContextInserter assessContextInserter)
        {
            _assessContextInserter = assessContextInserter;
            _eventBuilder = eventBuilder;
        }

        /// <summary>
        /// Targets that are neither string[] nor IEnumerable&lt;string&gt; fall through both
        /// branches and create nothing.
        /// </summary>
        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {

            // A string[] is also an IEnumerable<string>, so it is handled by the first branch only.
            if (target is string[] stringArray)
            {
                HandleStringArraySource(rule, ref context, stringArray);
            }
            else if (target is IEnumerable<string> stringList)
            {
                HandleIEnumerableStringSource(rule, ref context, stringList);
            }
        }

        private void HandleStringArraySource(SourceRule rule, ref DataFlowContext context, string[] stringArray)
        {
            if (stringArray.Length == 0)
            {
                return;
            }

            for (var i = 0; i < stringArray.Length; i++)
            {
                AddSourceEvent(rule, ref context, stringArray[i]);
            }
        }

        private void HandleIEnumerableStringSource(SourceRule rule, ref DataFlowContext context, IEnumerable<string> stringList)
        {
            // The sequence is enumerated once, and each yielded string is handled as it arrives.
            foreach(var s in stringList)
            {
                AddSourceEvent(rule, ref context, s);
            }
        }

        private void AddSourceEvent(SourceRule rule, ref DataFlowContext context, string s)
        {
            // Duplicate strings in one collection yield a single source, because after the first
            // is added its TraceMap entry makes the builder return null.
            var sensorEvent = _eventBuilder.BuildForStringTarget(rule, s, ref context);
            if (sensorEvent == null)
            {
                return;
            }
            // For example, a call whose only argument is "id" names every element's source "id";
            // with zero or several arguments the name from the rule stays.
            if(context.ParamArray != null && context.ParamArray.Length == 1)
            {
                // A null argument gives a null name rather than throwing.
                sensorEvent.InputOriginSourceName = context.ParamArray[0]?.ToString();
            }
            // Each element is inserted under its own string object, so each gets its own trace.
            _assessContextInserter.AddSource(s, sensorEvent);
        }
    }
}
