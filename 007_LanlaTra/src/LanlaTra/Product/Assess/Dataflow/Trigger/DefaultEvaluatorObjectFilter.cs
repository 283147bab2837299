using System;

namespace LanlaTra.Product.Assess.Dataflow.Trigger
{
    /// <summary>
    /// Default conrete implementation that will always return <code>true</code>
    /// </summary>
    public class DefaultEvaluatorObjectFilter : IEvaluatorObjectFilter
    {
        /// <summary>
        /// Default concrete implementation that will always return <code>true</code>
        /// </summary>
        /// <param name="thisObject">The this object as per the trigger that invoked this action</param>
        /// <returns><code>true</code></returns>
        public bool IsSatisfied(Object thisObject)
        {
            // Accepts every object, including null, so the object check never blocks a trigger.
            return true;
        }
    }
}
