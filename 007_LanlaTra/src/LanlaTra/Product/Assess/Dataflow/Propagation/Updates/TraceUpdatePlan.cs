/*
 * Collects trace updates in a list that is created on the first AddTrace. HasUpdate is false for a
 * new plan, because a null count compared with 1 is false, and true after one AddTrace. Its
 * attribute lets callers use Updates without a null check once HasUpdate returns true.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Updates;

public class TraceUpdatePlan
{
    public List<TraceUpdate>? Updates { get; private set; }

    [MemberNotNullWhen(true, nameof(Updates))]
    public bool HasUpdate => (Updates?.Count >= 1);

    public TraceUpdatePlan()
    {
    }

    public TraceUpdatePlan(object? target, AssessTrace trace)
    {
        AddTrace(target, trace);
    }

    public void AddTrace(object? target, AssessTrace trace)
    {
        if (Updates == null)
        {
            this.Updates = new List<TraceUpdate>();
        }
        Updates.Add(new TraceUpdate(target, trace));
    }
}
