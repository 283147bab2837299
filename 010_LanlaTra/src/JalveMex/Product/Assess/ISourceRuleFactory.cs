/*
 * Creates a named dataflow source rule for Assess, or returns null.
 */
using LanlaTra.Instrumentation.Policy.Dataflow;

namespace JalveMex.Product.Assess
{
    public interface ISourceRuleFactory
    {
        SourceRule? Create(string name);
    }
}
