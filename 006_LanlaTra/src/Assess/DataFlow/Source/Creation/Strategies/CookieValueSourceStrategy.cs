/*
 * Turns a cookie value into a tracked string source whose name is read from the intercepted
 * object's Name property. The PropertyInfo is found once per process by reflection on the first
 * object seen and is shared by every instance through static fields. Until that lookup succeeds,
 * Execute creates no source at all.
 */
using System.Reflection;
using DalteNo.Policy.Dataflow;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Source.Creation.Strategies
{
    /// <summary>
    /// Creates Sources specificially from .Net cookie objects, which we currently only want to track string values from.
    /// </summary>
    public class CookieValueSourceStrategy : ISourceStrategy
    {
        private readonly SourceEventBuilder _eventBuilder;
        private readonly AssessContextInserter _assessContextInserter;
        private static readonly object _initLock = new object();

        private static PropertyInfo _cookieStateNameProp;
        private static volatile bool _initialized;

        public CookieValueSourceStrategy(SourceEventBuilder eventBuilder, AssessContextInserter assessContextInserter)
        {
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
        }

        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            // Until initialization succeeds, context.ThisObject is dereferenced to get its runtime
            // type, so it must be non-null on those calls.
            InitializeIfNecessary(context.ThisObject);

            // If the type has no public instance Name property, the flag stays false, so the
            // lookup is retried on every later call and no source is made.
            if (!_initialized)
            {
                return;
            }


            // A non-string target becomes null, which BuildForStringTarget rejects, as it does
            // empty, intern-like or already-traced strings.
            var targetString = target as string;
            var sensorEvent = _eventBuilder.BuildForStringTarget(rule, targetString, ref context);
            if (sensorEvent == null)
            {
                return;
            }
            //get the cookie name property from the CookieState object
            sensorEvent.InputOriginSourceName = _cookieStateNameProp.GetValue(context.ThisObject, null) as string;

            // The name is set before insertion because AddSource copies InputOriginSourceName into
            // the context's per-type input source list.
            _assessContextInserter.AddSource(targetString, sensorEvent);


        }

        private static void InitializeIfNecessary(object cookieState)
        {
            // The unlocked read skips the lock once the flag is set; the second check under the
            // lock keeps two threads from both doing the lookup.
            if (!_initialized)
            {
                lock (_initLock)
                {
                    if (!_initialized)
                    {
                        var type = cookieState.GetType();
                        var p = type.GetProperty("Name", BindingFlags.Public | BindingFlags.Instance);
                        if (p != null)
                        {
                            // The property is stored before the volatile flag is set, so a thread
                            // that sees _initialized as true outside the lock also sees the cached
                            // property.
                            _cookieStateNameProp = p;
                            _initialized = true;
                        }
                    }
                }
            }
        }
    }
}
