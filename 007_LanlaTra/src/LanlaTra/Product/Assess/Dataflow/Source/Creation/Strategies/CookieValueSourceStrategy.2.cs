using System.Reflection;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;

namespace LanlaTra.Product.Assess.DataFlow.Source.Creation.Strategies
{
    /// <summary>
    /// Tracks the value of a cookie state as an untrusted source.
    /// </summary>
    public class CookieValueSourceStrategy : ISourceStrategy
    {
        /// <summary>
        /// Shared across all instances: the Name property is looked up once, from the first cookie
        /// state seen.
        /// </summary>
        private static PropertyInfo _cookieStateNameProp;
        private static readonly object _initLock = new object();
        private readonly SourceEventBuilder _eventBuilder;
        private readonly IAssessContextInserter _assessContextInserter;
        private static volatile bool _initialized;

        public CookieValueSourceStrategy(SourceEventBuilder eventBuilder, IAssessContextInserter assessContextInserter)
        {
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
        }

        /// <summary>
        /// First Initializes the circumstances required for this callable to be tracked by the agent. Then,
        /// builds and adds a source event based on the taint rule, sets the source name to the name of the cookie state
        /// acting as the source.
        /// </summary>
        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            InitializeIfNecessary(context.ThisObject);
            // If the first cookie state type had no public Name property, later calls retry the
            // lookup and nothing is tracked until one is found.
            if (!_initialized)
                return;

            if (!(target is string stateValStr))
            {
                return;
            }

            var sourceEvent = _eventBuilder.BuildForStringTarget(rule, stateValStr, ref context);
            if (sourceEvent == null)
            {
                return;
            }

            // The source name is taken from the cookie state's Name instead of the rule, so events
            // point to the specific cookie.
            sourceEvent.InputOriginSourceName = _cookieStateNameProp.GetValue(context.ThisObject, null) as string;
            
            _assessContextInserter.AddSource(stateValStr, sourceEvent);
        }

        /// <summary>
        /// Looks up the public Name property of the cookie state type once.
        /// </summary>
        private static void InitializeIfNecessary(object cookieState)
        {
            // Double-checked locking: the volatile flag lets later calls skip the lock, and the
            // check inside stops two threads from both setting the property.
            if (_initialized)
                return;

            lock (_initLock)
            {
                if (_initialized)
                    return;
                
                var property = cookieState.GetType()
                    .GetProperty("Name", BindingFlags.Public | BindingFlags.Instance);

                if (property != null)
                {
                    _cookieStateNameProp = property;
                    // The flag is set only after the property is stored, so a thread that sees it
                    // set also sees the property.
                    _initialized = true;
                }
            }
        }
    }
}
