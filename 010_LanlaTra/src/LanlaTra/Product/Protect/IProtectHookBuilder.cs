using LanlaTra.Instrumentation.Policy.Protect;
using LanlaTra.Product.Protect.MethodEventHandlers;

namespace LanlaTra.Product.Protect
{
    /// <summary>
    /// Gives the enter and leave handlers for a protect hook of the policy.
    /// </summary>
    public interface IProtectHookBuilder
    {
        IMethodEnter GetMethodEnterHandlerForRule(ProtectHookMethodRule rule);

        IProtectAfterEventHandler GetMethodLeaveHandlerForRule(ProtectHookMethodRule rule);
    }
}
