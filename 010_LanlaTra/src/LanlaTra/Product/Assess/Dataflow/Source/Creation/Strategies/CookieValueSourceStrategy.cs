/*
 * Turns a cookie value into a source event named after the cookie. Execute first resolves the
 * public Name property from the type of the call's this object, once per process. It then builds a
 * string source event and overwrites the event's origin name with that property's value. Finally
 * it stores the event through the context inserter.
 */
using System.Reflection;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.Source.Creation.Strategies
{
    public class CookieValueSourceStrategy : ISourceStrategy
    {
        private static readonly object _initLock = new object();
        private static PropertyInfo _cookieStateNameProp;
        /// <summary>
        /// Volatile so the unlocked fast check sees the property that was set under the lock.
        /// </summary>
        private static volatile bool _initialized;
        private readonly SourceEventBuilder _eventBuilder;
        private readonly IAssessContextInserter _assessContextInserter;

        public CookieValueSourceStrategy(SourceEventBuilder eventBuilder, IAssessContextInserter assessContextInserter)
        {
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
        }

        public void Execute(SourceRule rule, ref DataflowContext context, object target)
        {
            InitializeIfNecessary(context.ThisObject);

            // If no Name property was found, nothing is sourced and initialization is retried on
            // the next call.
            if (_initialized == false)
            {
                return;
            }

            // A non-string target becomes null, which the builder rejects.
            var targetString = target as string;

            AssessEvent sourceEvent = _eventBuilder.BuildForStringTarget(rule, targetString, ref context);
            if (sourceEvent is null)
            {
                return;
            }

            sourceEvent.InputOriginSourceName = _cookieStateNameProp.GetValue(context.ThisObject, null) as string;

            _assessContextInserter.AddSource(targetString, sourceEvent);
        }

        private static void InitializeIfNecessary(object cookieState)
        {
            if (_initialized)
            {
                return;
            }

            lock (_initLock)
            {
                // Rechecked under the lock so that only one thread resolves and stores the
                // property.
                if (_initialized)
                {
                    return;
                }
                var prop = cookieState.GetType().GetProperty("Name", BindingFlags.Instance | BindingFlags.Public);
                if (prop != null)
                {
                    _cookieStateNameProp = prop;
                    _initialized = true;
                }
            }
        }
    }
}
