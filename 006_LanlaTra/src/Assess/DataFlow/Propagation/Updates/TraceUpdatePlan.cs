/*
 * Collects the target and trace pairs a trace creator wants written. Updates stays null until the
 * first AddTrace, so a plan built with the empty constructor reports HasUpdate false. The updaters
 * read Updates[0] and rely on that check having passed.
 */
using System.Collections.Generic;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.DataFlow.Propagation.Updates
{
    public class TraceUpdatePlan
    {
        public TraceUpdatePlan()
        {
        }

        public TraceUpdatePlan(object target, AssessTrace trace)
        {
            AddTrace(target, trace);
        }

        public bool HasUpdate => Updates != null;

        public List<TraceUpdate> Updates { get; private set; }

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
