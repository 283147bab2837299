using System;

namespace LanlaTra.Product.Assess.Dataflow.Trigger
{
    public interface IEvaluatorObjectFilter
    {
        bool IsSatisfied(Object thisObject);
    }
}
