/*
 * Starts a ScopeHelper that marks the propagator scope until it is disposed.
 */
namespace LanlaTra.Product.Assess
{
    public interface IAssessScopeHelper
    {
        AssessScopeHelper.ScopeHelper StartScope(bool shouldScope = true);
    }
}
