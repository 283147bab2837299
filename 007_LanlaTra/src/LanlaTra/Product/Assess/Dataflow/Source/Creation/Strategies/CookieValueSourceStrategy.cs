/*
 * Makes a tracked source from a cookie-state string. On first use it finds the object's public
 * Name property by reflection and caches it in static fields that every instance shares. Each call
 * then builds a string source event, sets its origin name from that property, and registers it
 * with the context inserter. Until the property is found, calls do nothing.
 */
using System.Diagnostics.Contracts;
using System.Reflection;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;

namespace LanlaTra.Product.Assess.Dataflow.Source.Creation.Strategies
{
    /// <summary>
    /// Strategy to create a source from a cookie value
    /// </summary>
    public class CookieValueSourceStrategy : ISourceStrategy
    {
        /// <summary>
        /// Set only after the property is cached; volatile so the unlocked check in
        /// InitializeIfNecessary sees the write made under the lock.
        /// </summary>
        private static volatile bool _initialized = false;
        private static readonly object _initLock = new object();
        private readonly SourceEventBuilder _eventBuilder;
        private readonly IAssessContextInserter _assessContextInserter;
        private static PropertyInfo _cookieStateNameProp;

        public CookieValueSourceStrategy(SourceEventBuilder eventBuilder, IAssessContextInserter assessContextInserter)
        {
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
        }

        public void Execute(SourceRule rule, ref DataflowContext context, object target)
        {
            InitializeIfNecessary(context.ThisObject);

            // If the object had no public Name property, nothing is cached and the lookup is
            // retried on the next call.
            if (!_initialized)
            {
                return;
            }
            if (!(target is string targetString))
            {
                return;
            }

            var sourceEvent = _eventBuilder.BuildForStringTarget(rule, targetString, ref context);
            if (sourceEvent == null)
            {
                return;
            }

            // Replaces the rule's source name with the cookie object's Name; a non-string value
            // becomes null.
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
                // Checked again inside the lock because another thread may have finished
                // initialization while this one waited.
                if (_initialized)
                {
                    return;
                }

                var nameProp = cookieState.GetType().GetProperty("Name", BindingFlags.Instance | BindingFlags.Public);
                if (nameProp != null)
                {
                    _cookieStateNameProp = nameProp;
                    _initialized = true;
                }
            }
        }
    }
}
