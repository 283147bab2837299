/*
 * Exposes two settable flags for async-local and thread-static scope membership.
 */
namespace LanlaTra.Assess
{
    public interface IPropagatorScope
    {
        bool IsInsideAsyncLocalScope { get; set; }
        bool IsInThreadStaticScope { get; set; }
    }
}
