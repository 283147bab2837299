/*
 * Exposes a UseWhen delegate's branch builder components and its predicate, each through its own
 * accessor.
 */
using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection
{
    public interface IUseWhenDelegateAccessor : IObjectAccessor
    {
        IMiddlewareComponentsAccessor BranchBuilder { get; }
        IMiddlewareDelegateAccessor Predicate { get; }
    }
}
