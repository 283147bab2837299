/*
 * Creates a dataflow source rule from a name, or returns null.
 */
using LanlaTra.Instrumentation.Policy.Dataflow;

namespace JalveMex.Framework.AzureFunctions
{
    public interface ISpecializedSourceRuleFactory
    {
        SourceRule? Create(string name);
    }
}
