using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;
using System.Reflection;

namespace LanlaTra.Assess.DataFlow.Source.Creation.Strategies
{
    /// <summary>
    /// Source strategy for getting cookie values
    /// </summary>
    public class CookieValueSourceStrategy : ISourceStrategy
    {
        private static volatile bool _initialized;
        private static readonly object _initLock = new object();
        private static PropertyInfo _cookieStateNameProp;

        private readonly SourceEventBuilder _eventBuilder;
        private readonly AssessContextInserter _assessContextInserter;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="eventBuilder">the source event builder</param>
        /// <param name="assessContextInserter">the assess context inserter</param>
        public CookieValueSourceStrategy(SourceEventBuilder eventBuilder, AssessContextInserter assessContextInserter)
        {
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
        }

        /// <summary>
        /// Captures a source event, adds the input origin source name, adds 
        /// cookie value trace to context
        /// </summary>
        /// <param name="target">the return value object of the cookie source method</param>
        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            // The Name property is looked up on the runtime type of the first cookie object seen
            // and cached for all later calls. If that type has no public Name, nothing is cached
            // and the lookup is tried again on the next call.
            InitializeIfNecessary(context.ThisObject);
            // Without the cached property no cookie name can be read, so no source is recorded.
            if (!_initialized)
            {
                return;
            }

            var value = target as string;
            if (value == null)
            {
                return;
            }

            // Returns null for empty strings, interned-looking strings and values that already
            // have a trace. In each of these cases nothing is added.
            var sourceEvent = _eventBuilder.BuildForStringTarget(rule, value, ref context);
            if (sourceEvent == null)
            {
                return;
            }

            // Replaces any name set from the rule with the cookie's own Name. A non-string Name
            // results in null.
            sourceEvent.InputOriginSourceName = _cookieStateNameProp.GetValue(context.ThisObject, null) as string;
            _assessContextInserter.AddSource(value, sourceEvent);
        }

        private static void InitializeIfNecessary(object cookieState)
        {
            if (_initialized)
            {
                return;
            }

            lock (_initLock)
            {
                // Checked again under the lock because another thread may have finished
                // initializing while this one waited.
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
