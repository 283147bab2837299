/*
 * Turns a method's returned string array or other string sequence into source events, one for each
 * non-empty string that has no trace yet. ExecuteSensorEventLogic sends a string[] down the array
 * path and anything else down the IEnumerable<string> path. Both paths hand each element to
 * AddSourceEventIfNotNullOrEmpty, which calls CreateSourceEventForString to build the event and
 * attach its trace through SourceTraceHelper. A null, empty or fully skipped result gives null
 * rather than an empty array.
 */
namespace LanlaTra.Sensors.DataFlow
{
    using System.Collections.Generic;
    using DalteNo.Policy;
    using LanlaTra.DataFlow;
    using LanlaTra.Model;
    using LanlaTra.Model.Trace;

    /// <summary>
    /// Handles creating the proper source events when an IEnumerable&lt;String&gt;, string array, or string is the return object.
    /// </summary>
    public class CreateSourceEvent_IEnumerableString : ICreateSourceEvent
    {
        /// <summary>
        /// Entry point for the source rule; it reads only the return value, and the parameters are
        /// used later only to name the input origin.
        /// </summary>
        public AssessEvent[] ExecuteSensorEventLogic(SourceRule rule, ref DataFlowContext context, IAssessContext assessContext)
        {
            if (context.ReturnObject == null)
            {
                return null;
            }

            // do not optimize: many classes implement System.Collections.Generic.IEnumerable<System.String>, such as
            // FormArray in IIS implements a string array
            if (context.ReturnObject is string[] stringArray)
            {
                return HandleStringArraySource(rule, assessContext, ref context, stringArray);
            }

            // A plain string is not an IEnumerable<string>, since it enumerates chars, so a bare
            // string return falls through to the null result of the next method.
            return HandleIEnumerableStringSource(rule, assessContext, ref context);
        }

        private static AssessEvent[] HandleStringArraySource(
            SourceRule rule,
            IAssessContext assessContext,
            ref DataFlowContext context,
            string[] stringArray)
        {
            // An empty array returns at once without allocating the event list.
            if (stringArray.Length == 0)
            {
                return null;
            }

            var sourceEvents = new List<AssessEvent>();

            for (int i = 0; i < stringArray.Length; i++)
            {
                AddSourceEventIfNotNullOrEmpty(rule, assessContext, ref context, sourceEvents, stringArray[i]);
            }

            if (sourceEvents.Count > 0)
            {
                return sourceEvents.ToArray();
            }

            return null;
        }

        private static AssessEvent[] HandleIEnumerableStringSource(
            SourceRule rule,
            IAssessContext assessContext,
            ref DataFlowContext context)
        {
            // The as cast yields null for any return object that does not enumerate strings, and
            // that ends the method with null.
            var enumerable = context.ReturnObject as IEnumerable<string>;

            if (enumerable == null)
            {
                return null;
            }

            var sourceEvents = new List<AssessEvent>();

            foreach (string s in enumerable)
            {
                AddSourceEventIfNotNullOrEmpty(rule, assessContext, ref context, sourceEvents, s);
            }

            if (sourceEvents.Count > 0)
            {
                return sourceEvents.ToArray();
            }

            return null;
        }

        private static void AddSourceEventIfNotNullOrEmpty(
            SourceRule rule,
            IAssessContext assessContext,
            ref DataFlowContext context,
            List<AssessEvent> sourceEvents,
            string s)
        {
            // Null and empty elements are skipped, so {"", null, "x"} yields at most one event.
            if (!string.IsNullOrEmpty(s))
            {
                var sensorEvent = CreateSourceEventForString(rule, assessContext, ref context, s);

                if (sensorEvent != null)
                {
                    sourceEvents.Add(sensorEvent);
                }
            }
        }

        private static AssessEvent CreateSourceEventForString(SourceRule rule, IAssessContext assessContext, ref DataFlowContext context, string s)
        {
            // A string already present in TraceMap keeps its existing trace and gets no new source
            // event.
            if (assessContext.TraceMap.TryGetValue(s, out _))
            {
                return null;
            }

            // The last index is passed, not the length, so "abc" gives 2.
            var tags = SourceTraceHelper.CreateTagRanges(rule, s.Length - 1);
            var sensorEvent = SourceTraceHelper.CreateSourceEvent(rule, ref context, s, assessContext);

            // Like Environment.GetCommandLineArgs(), if there is one string parameter then use it for the arguments array names
            if ((context.ParamArray != null) && (context.ParamArray.Length == 1))
            {
                // With exactly one argument, its ToString becomes the origin name; a call with the
                // single argument "q" names the origin "q", and a null argument leaves the name
                // null through the ?. operator.
                sensorEvent.InputOriginSourceName = context.ParamArray[0]?.ToString();
            }

            SourceTraceHelper.AddSourceTrace(s, sensorEvent, tags, assessContext);

            return sensorEvent;
        }
    }
}
