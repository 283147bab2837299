using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Protect.MethodEventHandlers
{
    /// <summary>
    /// Handler run when a method hooked by a protect rule is entered. The context is passed by reference.
    /// </summary>
    public interface IMethodEnter
    {
        void Enter(ref DataflowContext context);
    }
}
