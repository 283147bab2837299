using System.Collections.Generic;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Shared.Source;
using JetBrains.Annotations;

namespace LanlaTra.Product.Assess.DataFlow.Source.Creation.Strategies
{
    /// <summary>
    ///  This strategy inspects the args object for arrays or enumerable string containers and sources those contents individually.
    /// </summary>
    /// <seealso cref="LanlaTra.Instrumentation.ISourceStrategy" />
    public class EnumerableStringSourceStrategy : ISourceStrategy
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
        /// Initializes a new instance of the <see cref="EnumerableStringSourceStrategy"/> class.
        /// </summary>
        /// <param name="eventBuilder">The event builder.</param>
        /// <param name="assessContextInserter">The assess context inserter.</param>
        public EnumerableStringSourceStrategy(
            [NotNull] SourceEventBuilder eventBuilder,
            [NotNull] IAssessContextInserter assessContextInserter)
        {
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
        }

        /// <inheritdoc />
        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            // A string[] also implements IEnumerable<string>, so arrays return after the first branch
            // and each element gets one source event; a target that is neither is ignored.
            string[] stringArray = target as string[];

            if (stringArray != null)
            {
                HandleStringArraySource(rule, ref context, stringArray);
                return;
            }

            IEnumerable<string> stringList = target as IEnumerable<string>;

            if (stringList != null)
            {
                HandleIEnumerableStringSource(rule, ref context, stringList);
            }
        }

        /// <summary>
        /// Handles the string array source.
        /// </summary>
        /// <param name="rule">The rule.</param>
        /// <param name="context">The context.</param>
        /// <param name="stringArray">The string array.</param>
        private void HandleStringArraySource(SourceRule rule, ref DataFlowContext context, string[] stringArray)
        {
            var length = stringArray.Length;

            // An empty array adds nothing; the loop would also do nothing, so this only returns
            // early.
            if (length <= 0) return;

            for (int index = 0; index < stringArray.Length; index++)
            {
                AddSourceEvent(rule, ref context, stringArray[index]);
            }
        }

        /// <summary>
        /// Handles the string source.
        /// </summary>
        /// <param name="rule">The rule.</param>
        /// <param name="context">The context.</param>
        /// <param name="stringList">The string list.</param>
        private void HandleIEnumerableStringSource(SourceRule rule, ref DataFlowContext context, IEnumerable<string> stringList)
        {
            foreach (string str in stringList)
            {
                AddSourceEvent(rule, ref context, str);
            }
        }

        /// <summary>
        /// Adds the source event.
        /// </summary>
        /// <param name="rule">The rule.</param>
        /// <param name="context">The context.</param>
        /// <param name="s">The s.</param>
        private void AddSourceEvent(SourceRule rule, ref DataFlowContext context, string s)
        {
            // Null elements are passed through to the builder; whether they produce an event
            // depends on it.
            var sensorEvent = _eventBuilder.BuildForStringTarget(rule, s, ref context);

            if (sensorEvent == null)
            {
                return;
            }

            // With exactly one call parameter, that parameter's text becomes the origin name, for
            // example a lookup key such as "ids" passed to the call; with zero or several the
            // builder's name is kept.
            if (context.ParamArray != null && context.ParamArray.Length == 1)
            {
                sensorEvent.InputOriginSourceName = context.ParamArray[0]?.ToString();
            }

            _assessContextInserter.AddSource(s, sensorEvent);
        }
    }
}
