/*
 * Two flags: one that flows with the async context and one held per thread.
 */
namespace LanlaTra.Product.Assess
{
    public interface IPropagatorScope
    {
        bool IsInsideAsyncLocalScope { get; set; }
        bool IsInThreadStaticScope { get; set; }
    }
}
