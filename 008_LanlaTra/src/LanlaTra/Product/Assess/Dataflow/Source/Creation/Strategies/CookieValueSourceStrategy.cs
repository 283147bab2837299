/*
 * Records a cookie's string value as a data-flow source and replaces the event's source name with
 * the cookie's own name. The name comes from a public instance "Name" property, found by
 * reflection on the first ThisObject seen. The property is looked up once with double-checked
 * locking and kept in static fields that all instances share. If the type has no such property,
 * initialization stays unfinished, so each later call retries the lookup and records nothing.
 */
using LanlaTra.Instrumentation.Policy.DataFlow;
using System.Reflection;

namespace LanlaTra.Product.Assess.DataFlow.Source.Creation.Strategies
{
    public class CookieValueSourceStrategy : ISourceStrategy
    {
        private static PropertyInfo _cookieStateNameProp = null;
        private static readonly object _initLock = new object();
        /// <summary>
        /// Volatile so that the unlocked check sees the flag set inside the lock only after
        /// _cookieStateNameProp has been assigned.
        /// </summary>
        private static volatile bool _initialized = false;

        private readonly SourceEventBuilder _eventBuilder;
        private readonly IAssessContextInserter _assessContextInserter;

        public CookieValueSourceStrategy(SourceEventBuilder eventBuilder, IAssessContextInserter assessContextInserter)
        {
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
        }

        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            InitializeIfNecessary(context.ThisObject);
            if (!_initialized) return; 

            // Targets that are not strings are ignored.
            if ((target as string) is string s)
            {
                var sourceEvent = _eventBuilder.BuildForStringTarget(rule, s, ref context);
                if (sourceEvent == null) return;

                // Overrides the name copied from the rule. A Name value that is not a string
                // becomes null.
                sourceEvent.InputOriginSourceName = _cookieStateNameProp.GetValue(context.ThisObject, null) as string;

                _assessContextInserter.AddSource(s, sourceEvent);
            }
        }

        private static void InitializeIfNecessary(object cookieState)
        {
            if (_initialized) return; 

            lock (_initLock)
            {
                if (_initialized) return;

                PropertyInfo prop = cookieState.GetType().GetProperty("Name", BindingFlags.Instance | BindingFlags.Public);
                if (prop != null)
                {
                    _cookieStateNameProp = prop;
                    _initialized = true; 
                }
            }
        }
    }
}
