using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Shared.DataFlow.Source;
using System.Collections.Generic;

namespace LanlaTra.Product.Assess.DataFlow.Source.Creation.Strategies
{
    /// <summary>
    /// Allows for the creation of source events for instances of IEnumerable&lt;string&gt;
    /// </summary>
    public class EnumerableStringSourceStrategy : ISourceStrategy
    {
        private readonly SourceEventBuilder _eventBuilder;
        private readonly IAssessContextInserter _assessContextInserter;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="eventBuilder"><see cref="SourceEventBuilder"/></param>
        public EnumerableStringSourceStrategy(SourceEventBuilder eventBuilder, IAssessContextInserter assessContextInserter)
        {
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
        }

        /// <summary>
        /// Creates Source Events for each string reference for the IEnumerable&lt;string&gt;
        /// </summary>
        /// <param name="rule"><see cref="SourceRule"/></param>
        /// <param name="context"><see cref="DataFlowContext"/></param>
        /// <param name="target">The IEnumerable&lt;string&gt; object</param>
        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            // Arrays are checked first so they are walked by index instead of through an
            // enumerator.
            if (target is string[] stringArray)
            {
                HandleStringArraySource(rule, ref context, stringArray);
            }
            else if (target is IEnumerable<string> stringList)
            {
                HandleIEnumerableStringSource(rule, ref context, stringList);
            }
        }

        /// <summary>
        /// Handles creating a source event for each string reference of the string array
        /// </summary>
        /// <param name="rule"><see cref="SourceRule"/></param>
        /// <param name="context"><see cref="DataFlowContext"/></param>
        /// <param name="stringArray">String array with string references to be used for each source event</param>
        private void HandleStringArraySource(SourceRule rule, ref DataFlowContext context, string[] stringArray)
        {
            // An empty array produces no events and no calls to the builder.
            if (stringArray.Length == 0)
                return;

            for (var i = 0; i < stringArray.Length; i++)
            {
                AddSourceEvent(rule, ref context, stringArray[i]);
            }
        }

        /// <summary>
        /// Handles creating a source event for each string reference in the IEnumerable
        /// </summary>
        /// <param name="rule"><see cref="SourceRule"/></param>
        /// <param name="context"><see cref="DataFlowContext"/></param>
        /// <param name="stringList">An IEnumerable&lt;String&gt; to create source events for.</param>
        private void HandleIEnumerableStringSource(SourceRule rule, ref DataFlowContext context, IEnumerable<string> stringList)
        {
            // The using block disposes the enumerator even when the builder or inserter throws
            // partway through.
            using (IEnumerator<string> e = stringList.GetEnumerator())
            {
                while (e.MoveNext())
                {
                    string s = e.Current;
                    AddSourceEvent(rule, ref context, s);
                }
            }
        }

        private void AddSourceEvent(SourceRule rule, ref DataFlowContext context, string s)
        {
            AssessEvent sourceEvent = _eventBuilder.BuildForStringTarget(rule, s, ref context);

            // A null event means the builder declined the string; it is not registered.
            if (sourceEvent == null)
                return;

            // With exactly one call argument, that argument is taken as the source name, for
            // example a lookup key. With zero or several arguments, the name is left as the
            // builder set it.
            if (context.ParamArray != null && context.ParamArray.Length == 1)
            {
                // The null-conditional operator leaves the name null when the single argument is
                // null.
                sourceEvent.InputOriginSourceName = context.ParamArray[0]?.ToString();
            }

            _assessContextInserter.AddSource(s, sourceEvent);
        }
    }
}
