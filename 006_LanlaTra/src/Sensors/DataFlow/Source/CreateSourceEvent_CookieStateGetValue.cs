using System.Reflection;
using DalteNo.Policy.Dataflow;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow.Propagator;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Sensors.DataFlow.Source
{
    /// <summary>
    /// Our policy rule for retrieving cookie values 
    /// gets some spurious cookies names that were
    /// non-user-supplied.  The name of the state property
    /// was being reflected and returned as the cookie name.
    /// The actual cookie value was correctly being reported
    /// (these were all null coming from the framework).
    /// This source rule logic allows us to silently handle those
    /// cookie values without throwing an error.
    /// </summary>
    public class CreateSourceEvent_CookieStateGetValue : ICreateSourceEvent
    {
        static PropertyInfo propertyInfo;
        private static object cacheLock = new object();
        private static volatile bool initialized;

        /// <summary>
        /// Returns null until the Name property has been found on the receiver type; it also
        /// returns null for empty or interned-looking keys and for values that are already traced.
        /// </summary>
        public AssessEvent[] ExecuteSensorEventLogic(SourceRule rule, ref DataFlowContext context,
            IAssessContext assessContext)
        {
            // Runs before the initialized check so the first call can already complete the lookup.
            Assign(context.ThisObject);

            if (initialized)
            {
                var o = context.GetSpecifiedObject(rule.Target);
                if (o is string key)
                {
                    if (string.IsNullOrEmpty(key))
                    {
                        return null;
                    }

                    if (IgnoreInternedStringHeuristic.DoesStringMatchInternHeuristic(key))
                    {
                        return null;
                    }

                    if (assessContext.TraceMap.TryGetValue(key, out _))
                    {
                        return null;
                    }

                    // The end index is inclusive. For example, a 5-character key gives 4.
                    var tagRanges = SourceTraceHelper.CreateTagRanges(rule, key.Length - 1);
                    var sourceEvent = SourceTraceHelper.CreateSourceEvent(rule, ref context, key, assessContext);
                    // The reported source name is read from the receiver's Name property, not from
                    // the cookie value.
                    sourceEvent.InputOriginSourceName = propertyInfo.GetValue(context.ThisObject, null) as string;
                    SourceTraceHelper.AddSourceTrace(key, sourceEvent, tagRanges, assessContext);
                    return new[] { sourceEvent };
                }
            }

            return null;
        }

        /// <summary>
        /// Looks up the Name property of the cookie state type once.
        /// </summary>
        /// <param name="mp">The cookie state object.</param>
        private static void Assign(object mp)
        {
            if (initialized) return;

            lock (cacheLock)
            {
                if (initialized) return;
                // Caches the property from the first receiver's type only; later receivers are
                // assumed to have the same type.
                var property = mp.GetType().GetProperty("Name", BindingFlags.Public | BindingFlags.Instance);
                // If the property is missing, initialized stays false, so the lookup is repeated
                // on every call and no events are produced.
                if (property != null)
                {
                    propertyInfo = property;
                    initialized = true;
                }
            }
        }
    }
}
