using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection
{
    /// <summary>
    /// Accesses the state of a concrete Microsoft.AspNetCore.Builder.UseWhenMiddleware instance.
    /// This type is currently used to wrap a Microsoft.AspNetCore.Builder.UseWhen Target instance.
    /// </summary>
    public interface IMiddlewareDelegateAccessor : IObjectAccessor
    {
        /// <summary>
        /// The wrapped delegate's target. Its Path is nullable and has to be checked before use.
        /// </summary>
        IMiddlewareDelegateTargetAccessor Target { get; }
    }
}
