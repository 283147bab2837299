/*
 * Collects the target and trace pairs a propagation wants written, creating the list only when the
 * first pair is added.
 */
using System.Collections.Generic;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.DataFlow.Propagation.Updates
{
    public class TraceUpdatePlan
    {
        /// <summary>
        /// True once AddTrace has run at least once; a plan from the parameterless constructor has
        /// no updates until then.
        /// </summary>
        public bool HasUpdate => Updates != null;

        public List<TraceUpdate> Updates { get; private set; } = null;

        public TraceUpdatePlan()
        {
        }

        public TraceUpdatePlan(object target, AssessTrace trace)
        {
            AddTrace(target, trace);
        }

        public void AddTrace(object target, AssessTrace trace)
        {
            if (Updates == null)
            {
                Updates = new List<TraceUpdate>();
            }

            Updates.Add(new TraceUpdate(target, trace));
        }
    }
}
