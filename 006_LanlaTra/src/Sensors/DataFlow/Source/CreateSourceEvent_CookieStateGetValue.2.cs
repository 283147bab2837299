/*
 * Creates a single source event for a string read from a cookie-state object and names the event's
 * origin after that object's public Name property. The property is found by reflection once, under
 * a lock with a volatile flag checked before and after locking, and every later call reuses it.
 * Strings that are empty, match the interned-string heuristic or already have a trace produce no
 * event.
 */
namespace LanlaTra.Sensors.DataFlow.Source
{
    using System.Reflection;
    using DalteNo.Policy;
    using DalteNo.Utilities;
    using global::LanlaTra.DataFlow;
    using global::LanlaTra.Model;
    using global::LanlaTra.Model.Trace;

    public class CreateSourceEvent_CookieStateGetValue : ICreateSourceEvent
    {
        private static readonly object _initLock = new object();
        private static PropertyInfo _cookieStateNameProp = null;
        /// <summary>
        /// Volatile, so a thread that reads true also sees the property stored just before the flag
        /// was set.
        /// </summary>
        private static volatile bool _initialized = false;

        public AssessEvent[] ExecuteSensorEventLogic(SourceRule rule, ref DataFlowContext context, IAssessContext assessContext)
        {
            InitializeIfNecessary(context.ThisObject);
            // If no public Name property was found, the flag stays false, every call retries the
            // reflection and the method returns null.
            if (!_initialized)
            {
                return null;
            }

            var str = context.GetSpecifiedObject(rule.Target) as string;
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }
            if (IgnoreInternedStringHeuristic.DoesStringMatchInternHeuristic(str))
            {
                return null;
            }

            if (assessContext.TraceMap.TryGetValue(str, out _))
            {
                return null;
            }

            var tags = SourceTraceHelper.CreateTagRanges(rule, str.Length - 1);
            var sensorEvent = SourceTraceHelper.CreateSourceEvent(rule, ref context, str, assessContext);
            // Reads Name from the current instance through the cached PropertyInfo; a non-string
            // value becomes null through the as cast.
            sensorEvent.InputOriginSourceName = _cookieStateNameProp.GetValue(context.ThisObject, null) as string;
            SourceTraceHelper.AddSourceTrace(str, sensorEvent, tags, assessContext);

            return new[] { sensorEvent };
        }

        private static void InitializeIfNecessary(object cookieState)
        {
            if (_initialized)
            {
                return;
            }

            lock (_initLock)
            {
                if (_initialized)
                {
                    return;
                }

                // Resolved from the runtime type of the first object passed in; later objects
                // reuse that PropertyInfo.
                var nameProp = cookieState.GetType().GetProperty("Name", BindingFlags.Instance | BindingFlags.Public);
                if (nameProp is object)
                {
                    _cookieStateNameProp = nameProp;
                    _initialized = true;
                }
            }
        }
    }
}
