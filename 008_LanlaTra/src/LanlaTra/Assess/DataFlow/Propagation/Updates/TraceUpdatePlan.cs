/*
 * Collects target-and-trace updates lazily: the list stays null until the first AddTrace, and
 * HasUpdate reports whether any exist.
 */
using System.Collections.Generic;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.DataFlow.Propagation.Updates
{
    public class TraceUpdatePlan
    {
        public bool HasUpdate => Updates != null;

        public List<TraceUpdate> Updates { get; private set; }

        public TraceUpdatePlan() { }

        public TraceUpdatePlan(object target, AssessTrace trace)
        {
            AddTrace(target, trace);
        }

        public void AddTrace(object target, AssessTrace trace)
        {
            // Creating the list on first add keeps an empty plan's Updates null, which HasUpdate
            // relies on.
            if (Updates == default(List<TraceUpdate>))
            {
                Updates = new List<TraceUpdate>();
            }

            Updates.Add(new TraceUpdate(target, trace));
        }
    }
}
