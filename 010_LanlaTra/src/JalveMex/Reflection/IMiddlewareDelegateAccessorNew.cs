/*
 * Object accessor whose Target is an IUseWhenDelegateAccessor rather than an
 * IMiddlewareDelegateTargetAccessor.
 */
using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection
{
    public interface IMiddlewareDelegateAccessorNew : IObjectAccessor
    {
        IUseWhenDelegateAccessor Target { get; }
    }
}
