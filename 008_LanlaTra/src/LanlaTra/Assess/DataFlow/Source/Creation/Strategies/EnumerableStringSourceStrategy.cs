/*
 * Turns a target that is a string array or any other enumerable of strings into source events, one
 * per element, and ignores every other target type. Execute picks the path by type, and both paths
 * funnel each string through AddSourceEvent. That method builds the event with the shared builder,
 * may stamp an origin name taken from the call's parameters, and registers the event with the
 * context inserter under the string itself.
 */
using System.Collections.Generic;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Source.Creation.Strategies
{
    /// <summary>
    /// Handles source strategy for <see cref="object"/> that is an enumerable over
    /// <see cref="string"/>.
    /// </summary>
    public class EnumerableStringSourceStrategy : ISourceStrategy
    {
        private readonly SourceEventBuilder _eventBuilder;
        private readonly AssessContextInserter _assessContextInserter;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="eventBuilder">Source event builder</param>
        /// <param name="assessContextInserter">Where the sources are added to the flow context</param>
        public EnumerableStringSourceStrategy(
            SourceEventBuilder eventBuilder,
            AssessContextInserter assessContextInserter)
        {
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
        }

        /// <inheritdoc />
        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            // The array test must come first because a string[] also matches IEnumerable<string>;
            // arrays take the indexed loop instead of the enumerator.
            if (target is string[] stringArray)
            {
                HandleStringArraySource(rule, ref context, stringArray);
            }
            else if (target is IEnumerable<string> stringList)
            {
                HandleIEnumerableStringSource(rule, ref context, stringList);
            }
        }

        private void HandleStringArraySource(
            SourceRule rule,
            ref DataFlowContext context,
            string[] stringArray)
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

        private void HandleIEnumerableStringSource(
            SourceRule rule,
            ref DataFlowContext context,
            IEnumerable<string> stringList)
        {
            foreach (var s in stringList)
            {
                AddSourceEvent(rule, ref context, s);
            }
        }

        private void AddSourceEvent(SourceRule rule, ref DataFlowContext context, string s)
        {
            var assessEvent = _eventBuilder.BuildForStringTarget(rule, s, ref context);
            // The builder can decline a string by returning null, and then nothing is registered
            // for that element.
            if (assessEvent == null)
            {
                return;
            }

            // Only when the call carried exactly one parameter is its text used as the origin
            // name, so for ("q") the name becomes "q"; with zero or several parameters the
            // builder's name is kept.
            if (context.ParamArray != null && context.ParamArray.Length == 1)
            {
                assessEvent.InputOriginSourceName = context.ParamArray[0]?.ToString();
            }
            // The event is registered under the string instance it describes.
            _assessContextInserter.AddSource(s, assessEvent);
        }
    }
}
