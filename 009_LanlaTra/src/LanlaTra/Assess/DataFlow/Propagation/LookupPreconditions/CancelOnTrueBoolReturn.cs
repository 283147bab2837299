using LanlaTra.Product.Assess.Dataflow.Propagation.LookupPreconditions;

namespace LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions
{
    /// <summary>
    /// Will cancel propagation if the return data is a boolean that equals true.
    /// </summary>
    public partial class CancelOnTrueBoolReturn : IBeforeTraceLookupCondition
    {
    }
}
