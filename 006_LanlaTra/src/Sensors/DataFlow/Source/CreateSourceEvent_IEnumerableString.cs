using System.Collections.Generic;
using DalteNo.Policy.Dataflow;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Sensors.DataFlow.Source
{
    /// <summary>
    /// Creates one source event per non-empty key returned by the property.
    /// </summary>
    public class CreateSourceEvent_IEnumerableString : ICreateSourceEvent
    {
        /// <summary>
        /// This is manual creation event that was meant for Request.Form.AllKeys
        /// </summary>
        /// <param name="rule">The rule.</param>
        /// <param name="context">The context.</param>
        /// <param name="assessContext">The assess context.</param>
        /// <returns></returns>
        public AssessEvent[] ExecuteSensorEventLogic(SourceRule rule, ref DataFlowContext context,
            IAssessContext assessContext)
        {
            var returnObject = context.ReturnObject;
            if (returnObject == null) return null;

            // The string[] case is handled first so arrays are not enumerated through the
            // interface.
            if (context.ReturnObject is string[] strArray)
            {
                return HelperString(rule, assessContext, ref context, strArray);
            }
            else
            {
                return HelperManagedIEnumerable(rule, assessContext, ref context);
            }
        }

        /// <summary>
        /// Helper method for IEnumerableString wired as ICreateSource event for Request.Form.AllKeys property,
        /// for the case when AllKeys is a String[]
        /// </summary>
        /// <param name="rule">The source rule</param>
        /// <param name="assessContext">The assess context</param>
        /// <param name="context">The sensor context</param>
        /// <param name="strArray">The string array"</param>
        private static AssessEvent[] HelperString(SourceRule rule, IAssessContext assessContext, ref DataFlowContext context, string[] strArray)
        {
            var length = strArray.Length;
            // An empty array returns null instead of an empty array, as does a result where every
            // key was skipped.
            if (length <= 0) return null;

            var eventList = new List<AssessEvent>();
            for (var i = 0; i < strArray.Length; i++)
            {
                CreateSourceEvent(rule, assessContext, ref context, eventList, strArray[i]);
            }

            return eventList.Count > 0 ? eventList.ToArray() : null;
        }

        /// <summary>
        /// Helper method for IEnumerableString wired as ICreateSource event for Request.Form.AllKeys property,
        /// for the case when AllKeys is an IEnumerable<String>
        /// </summary>
        /// <param name="rule">The source rule</param>
        /// <param name="assessContext">The assess context</param>
        /// <param name="context">The sensor context</param>
        private static AssessEvent[] HelperManagedIEnumerable(SourceRule rule, IAssessContext assessContext, ref DataFlowContext context)
        {
            var enumerable = context.ReturnObject as IEnumerable<string>;
            // Return values that are neither string[] nor IEnumerable<string> produce no events.
            if (enumerable == null) return null;

            var list = new List<AssessEvent>();
            foreach (var item in enumerable)
            {
                CreateSourceEvent(rule, assessContext, ref context, list, item);
            }

            return list.Count > 0 ? list.ToArray() : null;
        }

        private static void CreateSourceEvent(SourceRule rule, IAssessContext assessContext,
            ref DataFlowContext context, List<AssessEvent> eventList, string item)
        {
            // Null or empty keys are skipped before the trace map lookup, which the overload below
            // relies on.
            if (string.IsNullOrEmpty(item)) return;

            var ev = CreateSourceEvent(rule, ref context, item, assessContext);
            if (ev != null)
            {
                eventList.Add(ev);
            }
        }

        /// <summary>
        /// Creates and records a source event for a single string value.
        /// </summary>
        /// <param name="rule">The source rule</param>
        /// <param name="context">The sensor context</param>
        /// <param name="val">The string to be processed</param>
        /// <param name="assessContext">The assess context</param>
        private static AssessEvent CreateSourceEvent(SourceRule rule, ref DataFlowContext context, string val, IAssessContext assessContext)
        {
            // Keys already in the trace map are skipped, so a repeated read of the same instance
            // adds no duplicate source.
            if (assessContext.TraceMap.TryGetValue(val, out _)) return null;

            var tagRanges =  SourceTraceHelper.CreateTagRanges(rule, val.Length - 1);
            var sourceEvent = SourceTraceHelper.CreateSourceEvent(rule, ref context, val, assessContext);
            // The first argument is used as the source name only when the call had exactly one
            // argument.
            if (context.ParamArray != null && context.ParamArray.Length == 1)
            {
                sourceEvent.InputOriginSourceName = context.ParamArray[0]?.ToString();
            }
            SourceTraceHelper.AddSourceTrace(val, sourceEvent, tagRanges, assessContext);
            return sourceEvent;
        }
    }
}
